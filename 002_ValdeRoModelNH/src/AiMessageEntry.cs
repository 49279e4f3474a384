/*
 * Holds one stored AI chat message: chat and message ids, timestamp, text and a numeric role must
 * be set when it is created, while the input, output and cached token counts stay optional.
 */
using NHibernate;
using System;
using NLog;
using System.Web;
using System.Linq.Expressions;

namespace ValdeRo.Model.NH
{
    public class AiMessageEntry
    {
        public virtual required Guid ChatId { get; set; }
        public virtual required Guid MessageId { get; set; }
        public virtual required DateTime Timestamp { get; set; }
        public virtual required string Content { get; set; }
        public virtual required int Role { get; set; }
        public virtual long? InputTokenCount { get; set; }
        public virtual long? OutputTokenCount { get; set; }
        public virtual long? CachedTokenCount { get; set; }
    }
}
