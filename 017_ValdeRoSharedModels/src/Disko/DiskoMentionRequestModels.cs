/*
 * Plain request shapes for registering mentions: a request carries a source type, a shortcut and a
 * list of sources, each with an id, optional content and a list of user-id and mentioner-id pairs.
 * The lists and strings are nullable, so readers must allow for them being absent.
 */
using System;
using System.Collections.Generic;

namespace ValdeRo.Shared.Models.Disko
{
    public class MentionInfo
    {
        public Guid UserId { get; set; }

        public Guid MentionerId { get; set; }
    }

    public class SourceMentionsInfo
    {
        public Guid SourceId { get; set; }
        public List<MentionInfo>? Mentions { get; set; }
        public string? Content { get; set; }
    }

    public class RegisterDocumentMentionsRequest
    {
        public DiskoMentionSourceType SourceType { get; set; }
        public string? Shortcut { get; set; }
        public List<SourceMentionsInfo>? SourceMentions { get; set; }
    }
}
