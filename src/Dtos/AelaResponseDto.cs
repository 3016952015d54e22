/*
 * Pairs an answer text with the list of citations that go with it.
 */
using System.Collections.Generic;

namespace Dallator.sdk.Chat.Service.Client.Dtos
{
    public class AelaResponseDto
    {
        public string Message { get; set; }

        public List<MessageCitationDto> Citations { get; set; }
    }
}
