/*
 * Describes a document to upload: the identifiers and Name are sent when a node is created, and
 * FilePath names the local file whose bytes are uploaded next.
 */
namespace Dallator.sdk.Chat.Service.Client.Dtos
{
    public sealed record SourceDocumentForFileUploadDto
    {
        public string SourceId { get; set; }

        public string ProjectId { get; set; }

        public string ParentId { get; set; }

        public string Name { get; set; } = "Asset";

        /// <summary>
        /// Always true and still serialized, since Newtonsoft writes readable properties.
        /// </summary>
        public bool IsAsset { get => true; }

        public string FilePath { get; set; }
    }
}
