using System;
using ValdeRo.Model;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Options for setting properties on upload entries
    /// </summary>
    public class SetPropertiesForEntriesOptions
    {
        /// <summary>
        /// Whether the operation is on the same filesystem (affects duplicate checking scope)
        /// </summary>
        public bool SameFilesystem { get; set; }

        /// <summary>
        /// Whether the operation is HTTPS only
        /// </summary>
        public bool HttpsOnly { get; set; }

        /// <summary>
        /// Whether the operation is user-view only
        /// </summary>
        public bool UserViewOnly { get; set; }

        /// <summary>
        /// The subinstance ID to use for shareability override and validation
        /// </summary>
        public Guid? SubInstanceId { get; set; }
    }
}
