/*
 * Carries the fields of one citation; lists of these travel inside the message and answer DTOs.
 */
namespace Dallator.sdk.Chat.Service.Client.Dtos
{
    public class MessageCitationDto 
    {
        public string Url { get; set; } 

        public string Name { get; set; } 

        public string Type { get; set; } 

        public string OcrText { get; set; }

        public string DecoratorText { get; set; }

        public string ImportWarnings { get; set; }
    }
}
