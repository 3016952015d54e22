/*
 * Defines threads as the server returns them, the creation body used by AddThreadAsync, and the
 * update body used by UpdateThreadAsync, which carries only Name.
 */
using System;

namespace Dallator.sdk.Chat.Service.Client.Dtos
{
    public class ThreadDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool HasPinnedMessages { get; set; }

        public DateTime? LastModifiedOn { get; set; }
    }

    public class ThreadForCreationDto
    {
        public Guid BotId { get; set; } = Guid.Empty; // Default BotId

        public string ExternalUserId { get; set; } = "Sample-User"; // Default UserId

        public string Name { get; set; }
    }

    public class ThreadForUpdateDto
    {
        public string Name { get; set; }
    }
}
