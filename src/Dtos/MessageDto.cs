/*
 * Defines the message shapes. MessageDto is what the server returns. MessageForCreationDto is the
 * body for POST and for the hub's StreamQuestion call. MessageForUpdateDto is the PUT body, where
 * the message id travels in the URL instead.
 */
using System;
using System.Collections.Generic;

namespace Dallator.sdk.Chat.Service.Client.Dtos
{
    public class MessageDto
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Nullable, so a message that is not in a thread deserializes to null here rather than
        /// Guid.Empty.
        /// </summary>
        public Guid? ThreadId { get; set; }

        public int Version { get; set; }

        public string Content { get; set; }

        public string ContentType { get; set; }

        public string MessageType { get; set; }

        public string Feedback { get; set; }

        public bool IsFlagged { get; set; }

        public bool IsPinned { get; set; }

        public DateTime? LastModifiedOn { get; set; }

        public List<MessageCitationDto> Citations { get; set; }
    }

    public class MessageForCreationDto 
    {
        public Guid BotId { get; set; } = Guid.Empty; // Default BotId

        /// <summary>
        /// This value is sent as is when the caller does not set a user id.
        /// </summary>
        public string ExternalUserId { get; set; } = "Sample-User"; // Default UserId

        public Guid? ThreadId { get; set; }

        public string Content { get; set; }

        public string ContentType { get; set; }

        public string MessageType { get; set; }

        public List<MessageCitationDto> Citations { get; set; }
    }

    /// <summary>
    /// RateMessageAsync fills this from a fetched MessageDto, copying every field except Feedback.
    /// </summary>
    public class MessageForUpdateDto
    {
        public string Content { get; set; }

        public string ContentType { get; set; }

        public string MessageType { get; set; }

        public string Feedback { get; set; }

        public bool IsFlagged { get; set; }

        public bool IsPinned { get; set; }

        public List<MessageCitationDto> Citations { get; set; }
    }    
}
