/*
 * Flattens a User and its organization memberships into plain property bags that JSON can
 * round-trip, and rebuilds detached entities from them. FromUser copies each user column and maps
 * every membership through FromUserToSubInstance, which copies the membership's columns plus the
 * columns of its SubInstance into SubInstance-prefixed properties. ToUser reverses this and hands
 * the user's Id to each membership, since the cached membership stores no user id of its own. A
 * column added to User, UserToSubInstance or SubInstance must be added here and mapped in both
 * directions, or users read from the cache carry its default value.
 */
namespace ValdeRo.Model.NH.Caching.Models
{
    /// <summary>
    /// The columns of a User and of its organization memberships, as kept in the cache; the
    /// entities themselves carry lazy references that do not serialize.
    /// </summary>
    public class CachedUser
    {
        /// <summary>
        /// CacheUserService builds the cache key from this Id. ToUser also passes it to every
        /// rebuilt membership as its UserId.
        /// </summary>
        public Guid Id { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// System.Text.Json writes byte arrays as base64 strings and reads them back as new arrays,
        /// so HashedPassword and Salt survive the round trip byte for byte.
        /// </summary>
        public byte[] HashedPassword { get; set; }
        public byte[] Salt { get; set; }
        public bool Pending { get; set; }
        public DateTime? LastFailed { get; set; }
        /// <summary>
        /// LastFailed and FailedAttempts are copied when the entry is saved. A later change in the
        /// database shows here only after the user is saved to the cache again or the entry
        /// expires.
        /// </summary>
        public int FailedAttempts { get; set; }
        public Guid? IdentityProviderId { get; set; }
        public bool IsIdpAdmin { get; set; }
        public string ResetToken { get; set; }
        public bool HasProfileImg { get; set; }
        public string Nickname { get; set; }
        public string Bio { get; set; }
        public DateTime? TokenExpireTime { get; set; }
        public DateTime? DeactivatedOn { get; set; }
        public bool IsHidden { get; set; }
        public bool IsRpEnterprise { get; set; }
        public DateTime? WhitelistDate { get; set; }
        public DateTime ModifiedOn { get; set; }
        public bool ActivationEmailSent { get; set; }
        public bool WelcomeEmailSent { get; set; }
        public string LocalTimeZone { get; set; }
        public DateTime? TrialStartDate { get; set; }
        public bool IsSubInstance { get; set; }
        public DateTime? RpAutoExpireDate { get; set; }
        public bool Verified { get; set; }
        /// <summary>
        /// The list starts empty, so JSON that lacks this property still yields an empty list, and
        /// the loop in ToUser adds nothing instead of failing.
        /// </summary>
        public List<CachedUserToSubInstance> UserToSubInstances { get; set; } = new List<CachedUserToSubInstance>();

        /// <summary>
        /// Each membership and its SubInstance must be reachable when this runs. A membership whose
        /// SubInstance is null makes FromUserToSubInstance throw a NullReferenceException.
        /// </summary>
        public static CachedUser FromUser(User user) => new CachedUser
        {
            Id = user.Id,
            CreatedOn = user.CreatedOn,
            Email = user.Email,
            HashedPassword = user.HashedPassword,
            Salt = user.Salt,
            Pending = user.Pending,
            LastFailed = user.LastFailed,
            FailedAttempts = user.FailedAttempts,
            IdentityProviderId = user.IdentityProviderId,
            IsIdpAdmin = user.IsIdpAdmin,
            ResetToken = user.ResetToken,
            HasProfileImg = user.HasProfileImg,
            Nickname = user.Nickname,
            Bio = user.Bio,
            TokenExpireTime = user.TokenExpireTime,
            DeactivatedOn = user.DeactivatedOn,
            IsHidden = user.IsHidden,
            IsRpEnterprise = user.IsRpEnterprise,
            WhitelistDate = user.WhitelistDate,
            ModifiedOn = user.ModifiedOn,
            ActivationEmailSent = user.ActivationEmailSent,
            WelcomeEmailSent = user.WelcomeEmailSent,
            LocalTimeZone = user.LocalTimeZone,
            TrialStartDate = user.TrialStartDate,
            IsSubInstance = user.IsSubInstance,
            RpAutoExpireDate = user.RpAutoExpireDate,
            Verified = user.Verified,
            UserToSubInstances = user.UserToSubInstances.Select(CachedUserToSubInstance.FromUserToSubInstance).ToList()
        };

        /// <summary>
        /// A detached User; its memberships hold detached SubInstances with their own columns.
        /// </summary>
        public User ToUser()
        {
            var user = new User
            {
                Id = Id,
                CreatedOn = CreatedOn,
                Email = Email,
                HashedPassword = HashedPassword,
                Salt = Salt,
                Pending = Pending,
                LastFailed = LastFailed,
                FailedAttempts = FailedAttempts,
                IdentityProviderId = IdentityProviderId,
                IsIdpAdmin = IsIdpAdmin,
                ResetToken = ResetToken,
                HasProfileImg = HasProfileImg,
                Nickname = Nickname,
                Bio = Bio,
                TokenExpireTime = TokenExpireTime,
                DeactivatedOn = DeactivatedOn,
                IsHidden = IsHidden,
                IsRpEnterprise = IsRpEnterprise,
                WhitelistDate = WhitelistDate,
                ModifiedOn = ModifiedOn,
                ActivationEmailSent = ActivationEmailSent,
                WelcomeEmailSent = WelcomeEmailSent,
                LocalTimeZone = LocalTimeZone,
                TrialStartDate = TrialStartDate,
                IsSubInstance = IsSubInstance,
                RpAutoExpireDate = RpAutoExpireDate,
                Verified = Verified,
            };
            foreach (var uts in UserToSubInstances)
            {
                // The rebuilt membership gets only the user's Id as UserId. No reference back to
                // the rebuilt User object is set on it.
                user.UserToSubInstances.Add(uts.ToUserToSubInstance(Id));
            }
            return user;
        }
    }

    /// <summary>
    /// One flat record per membership. Identity is the membership's own key, while SubInstanceId is
    /// the key of the organization whose columns follow.
    /// </summary>
    public class CachedUserToSubInstance
    {
        public int Identity { get; set; }
        /// <summary>
        /// The serializer is called without options, so these enum properties are stored as their
        /// numbers. If the values of UserType or the role and seat enums are renumbered, entries
        /// already in the cache read back as the wrong members until they expire.
        /// </summary>
        public User.UserType Type { get; set; }
        public User.UserQuaratiaRpRole QuaratiaRpRole { get; set; }
        public User.UserCloudRole CloudRole { get; set; }
        public User.CloudSeat CloudSeat { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? CloudAutoExpireDate { get; set; }

        public Guid SubInstanceId { get; set; }
        public DateTime SubInstanceCreatedOn { get; set; }
        public SubInstance.SubInstanceType SubInstanceType { get; set; }
        public string SubInstanceName { get; set; }
        public string SubInstanceDomainPrefix { get; set; }
        public string SubInstanceOwnerEmail { get; set; }
        public bool SubInstanceDisableAi { get; set; }
        public DateTime? SubInstanceDeletedOn { get; set; }
        public DateTime? SubInstanceLastLicenseCheck { get; set; }
        public bool SubInstanceMemberAllowGuestCreation { get; set; }
        public bool SubInstanceGuestAllowGuestCreation { get; set; }

        /// <summary>
        /// Besides copying the membership's columns, this reads eleven columns of uts.SubInstance
        /// into the SubInstance-prefixed properties. The organization's other columns are not kept.
        /// </summary>
        public static CachedUserToSubInstance FromUserToSubInstance(UserToSubInstance uts) => new CachedUserToSubInstance
        {
            Identity = uts.Identity,
            Type = uts.Type,
            QuaratiaRpRole = uts.QuaratiaRpRole,
            CloudRole = uts.CloudRole,
            CloudSeat = uts.CloudSeat,
            CreatedOn = uts.CreatedOn,
            CloudAutoExpireDate = uts.CloudAutoExpireDate,
            SubInstanceId = uts.SubInstance.Id,
            SubInstanceCreatedOn = uts.SubInstance.CreatedOn,
            SubInstanceType = uts.SubInstance.Type,
            SubInstanceName = uts.SubInstance.Name,
            SubInstanceDomainPrefix = uts.SubInstance.DomainPrefix,
            SubInstanceOwnerEmail = uts.SubInstance.OwnerEmail,
            SubInstanceDisableAi = uts.SubInstance.DisableAi,
            SubInstanceDeletedOn = uts.SubInstance.DeletedOn,
            SubInstanceLastLicenseCheck = uts.SubInstance.LastLicenseCheck,
            SubInstanceMemberAllowGuestCreation = uts.SubInstance.MemberAllowGuestCreation,
            SubInstanceGuestAllowGuestCreation = uts.SubInstance.GuestAllowGuestCreation,
        };

        /// <summary>
        /// A new SubInstance is built for every membership. Two cached users in one organization
        /// therefore come back with separate SubInstance objects that share an Id, so compare them
        /// by Id, not by reference.
        /// </summary>
        public UserToSubInstance ToUserToSubInstance(Guid userId) => new UserToSubInstance
        {
            Identity = Identity,
            UserId = userId,
            Type = Type,
            QuaratiaRpRole = QuaratiaRpRole,
            CloudRole = CloudRole,
            CloudSeat = CloudSeat,
            CreatedOn = CreatedOn,
            CloudAutoExpireDate = CloudAutoExpireDate,
            SubInstance = new SubInstance
            {
                Id = SubInstanceId,
                CreatedOn = SubInstanceCreatedOn,
                Type = SubInstanceType,
                Name = SubInstanceName,
                DomainPrefix = SubInstanceDomainPrefix,
                OwnerEmail = SubInstanceOwnerEmail,
                DisableAi = SubInstanceDisableAi,
                DeletedOn = SubInstanceDeletedOn,
                LastLicenseCheck = SubInstanceLastLicenseCheck,
                MemberAllowGuestCreation = SubInstanceMemberAllowGuestCreation,
                GuestAllowGuestCreation = SubInstanceGuestAllowGuestCreation,
            }
        };
    }
}
