/*
 * Holds source, project and parent identifiers as plain string settings.
 */
namespace Dallator.sdk.Chat.Service.Client.Dtos
{
    public class SourceDocumentSettings
    {
        public string SourceId { get; set; }

        public string ProjectId { get; set; }

        public string ParentId { get; set; }
    }
}
