using System;
using System.Collections.Generic;

namespace ValdeRo.Shared.Models
{
    /// <summary>
    /// Mention suggestions for one shortcut within one filesystem.
    /// </summary>
    public class UserSuggestions
    {
        public string Shortcut { get; set; }
        public Guid FilesystemId { get; set; }
        public List<UserSuggestion> Suggestions { get; set; }
    }

    public class UserSuggestion
    {
        public Guid UserId { get; set; }
        public bool IsMe { get; set; }
        public string UserEmail { get; set; }
        /// <summary>
        /// First name and last initial or username if first name is not available
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// An absolute url to the user's profile image
        /// </summary>
        public string UserProfileImgUrl { get; set; }
        public string UserBio { get; set; }
        public bool JoinedFilesystem { get; set; }

        /// <summary>
        /// Equality rests on UserId alone, so the same user from two sources counts as one entry in
        /// sets and in Distinct.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is UserSuggestion suggestion &&
                UserId.Equals(suggestion.UserId);
        }

        public override int GetHashCode()
        {
            // Hashes only UserId, which keeps it consistent with Equals. unchecked lets the
            // constant product wrap instead of failing.
            return unchecked(1280212345 * -1521134295) + UserId.GetHashCode();
        }
    }
}
