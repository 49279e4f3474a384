/*
 * Immutable value type holding two inclusion flags and an optional organization id, each
 * defaulting to false or null when omitted.
 */
using System;

namespace ValdeRo.Model.NH
{
    public readonly record struct GetFilesystemOptions(
        bool includeDeleted = false,
        bool includeArchived = false,
        Guid? organizationId = null)
    {
        /// <summary>
        /// Each property starts from its matching constructor parameter and can still be replaced
        /// in an initializer.
        /// </summary>
        public bool IncludeDeleted { get; init; } = includeDeleted;
        public bool IncludeArchived { get; init; } = includeArchived;
        public Guid? OrganizationId { get; init; } = organizationId;
    }
}
