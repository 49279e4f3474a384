/*
 * Models a user account persisted through NHibernate, together with its per-organization
 * memberships, password storage and login checks. Membership data lives in UserToSubInstances. The
 * getters look up one entry by sub-instance id and fall back to defaults. The setters all route
 * through one private SetOrganizationRoles, which only overwrites the roles passed as non-null.
 * Static query helpers find users by id, email or reset token, scoping to a sub-instance by
 * joining memberships or, for the special VALDERO_SUBINSTANCE_ID, to users whose IsSubInstance is
 * false. SaltAndHash and VerifyLogin share one salting recipe, and VerifyLogin also keeps the
 * lockout counters with direct SQL updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using System.Text.RegularExpressions;
using ValdeRo.Config.Utils;
using NLog;
using System.Security.Cryptography;
using System.Net.Mail;
using ValdeRo.Config;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;

namespace ValdeRo.Model.NH
{
  /// <summary>
  /// DisplayEmail is shown in the debugger, so an override set through DisplayEmail appears there
  /// instead of Email.
  /// </summary>
  [DebuggerDisplay("User: Email = {DisplayEmail}")]
  public class User : IdObject
  {
    /// <summary>
    /// Outcomes of VerifyLogin. The first six members take values 0 to 5 in order, and every later
    /// member is an alias sharing one of those values. Comparing against an alias such as Fail is
    /// the same as comparing against IncorrectPassword, and ToString on such a value may yield any
    /// of the names that share it.
    /// </summary>
    public enum LoginStatus
    {
      CorrectPassword,
      IncorrectPassword,
      UserNotFound,
      UserPending,
      LockedOut,
      UserDeactivated,
      // Other names callers use for the same outcomes.
      None = CorrectPassword,
      Fail = IncorrectPassword,
      InvalidUserNameAndPassword = IncorrectPassword,
      NoUserName = UserNotFound,
      UserNotBound = UserNotFound,
      InvalidEmail = UserNotFound,
      InvalidTenant = UserPending,
      ToManyAttempts = LockedOut,
      InvalidLicense = UserDeactivated,
    }

    /// <summary>
    /// Role of a user in one organization, stored on UserToSubInstance.Type. Only the first six
    /// names are distinct values (0 to 5); the rest are aliases. Each alias carries the same
    /// Description as its target, so display text does not depend on which name was used, and
    /// IsAdminType, IsMember and IsGuest accept the aliases as well.
    /// </summary>
    public enum UserType
    {
      [Description("Regular")] Regular,
      [Description("Super Admin")] SubInstanceSuperAdmin,
      [Description("Admin")] SubInstanceAdmin,
      [Description("Member")] SubInstanceMember,
      [Description("Guest")] SubInstanceGuest,
      [Description("Technical Admin")] SubInstanceTechnicalAdmin,
      // Other names callers use for the same types.
      [Description("Regular")] Unknown = Regular,
      [Description("Regular")] User = Regular,
      [Description("Super Admin")] SuperAdmin = SubInstanceSuperAdmin,
      [Description("Super Admin")] Superadmin = SubInstanceSuperAdmin,
      [Description("Super Admin")] Sysadmin = SubInstanceSuperAdmin,
      [Description("Super Admin")] Portal = SubInstanceSuperAdmin,
      [Description("Super Admin")] PlatformAdmin = SubInstanceSuperAdmin,
      [Description("Super Admin")] FreemiumUser = SubInstanceSuperAdmin,
      [Description("Super Admin")] License_Editor2 = SubInstanceSuperAdmin,
      [Description("Admin")] Admin = SubInstanceAdmin,
      [Description("Admin")] OrgAdmin = SubInstanceAdmin,
      [Description("Admin")] FreemiumAdmin = SubInstanceAdmin,
      [Description("Member")] Author = SubInstanceMember,
      [Description("Member")] Collaborator = SubInstanceMember,
      [Description("Member")] DeployToServerAuthor = SubInstanceMember,
      [Description("Member")] Free = SubInstanceMember,
      [Description("Member")] Viewer = SubInstanceMember,
      [Description("Member")] Publisher = SubInstanceMember,
      [Description("Member")] Type3 = SubInstanceMember,
      [Description("Member")] SubInstanceNonAdmin = SubInstanceMember,
      [Description("Member")] SubinstanceUser = SubInstanceMember,
      [Description("Member")] License_RpEnterprise = SubInstanceMember,
      [Description("Guest")] Guest = SubInstanceGuest,
      [Description("Guest")] Basic = SubInstanceGuest,
      [Description("Guest")] Visitor = SubInstanceGuest,
      [Description("Guest")] ReadOnly = SubInstanceGuest,
      [Description("Guest")] Reviewer = SubInstanceGuest,
      [Description("Guest")] ExternalUser = SubInstanceGuest,
      [Description("Technical Admin")] TechnicalAdmin = SubInstanceTechnicalAdmin,
      [Description("Technical Admin")] Administrator = SubInstanceTechnicalAdmin,
      [Description("Technical Admin")] CloudAdmin = SubInstanceTechnicalAdmin,
      [Description("Technical Admin")] SubInstanceVisitor = SubInstanceTechnicalAdmin,
      [Description("Technical Admin")] License_OnlineCollaborator = SubInstanceTechnicalAdmin,
    }

    /// <summary>
    /// Two distinct values, 0 and 1, with every other name aliasing one of them; Viewer is also
    /// what GetQuaratiaRpRole returns for non-members.
    /// </summary>
    public enum UserQuaratiaRpRole
    {
      Viewer = 0,
      Publisher = 1,
      None = Viewer,
      Guest = Viewer,
      Member = Viewer,
      SubInstanceViewer = Viewer,
      User = Publisher,
      Admin = Publisher,
      ADMIN = Publisher,
      Allow = Publisher,
    }

    /// <summary>
    /// Two distinct values; Viewer (0) is the fallback for users without a membership.
    /// </summary>
    public enum UserCloudRole
    {
      Viewer = 0,
      Author = 1,
      Member = Viewer,
      Editor = Author,
      Admin = Author,
    }
    
    /// <summary>
    /// None (0) is the fallback seat; IsCloudAuthorSeatAssigned needs both this seat and the cloud
    /// role to be Author.
    /// </summary>
    public enum CloudSeat
    {
      None = 0,
      Author = 1,
      Guest = None,
      CloudAuthor = Author,
    }

    public virtual Braintree BraintreeInfo { get; set; }

    public virtual string Email { get; set; }

    /// <summary>
    /// SHA-512 digest written by SaltAndHash and compared by VerifyLogin; it only matches when
    /// paired with the Salt set in the same call.
    /// </summary>
    public virtual byte[] HashedPassword { get; set; }

    public virtual byte[] Salt { get; set; }

    /// <summary>
    /// Pending users get UserPending from VerifyLogin unless checkPendingPassword is set; IsVisitor
    /// also starts from this flag.
    /// </summary>
    public virtual bool Pending { get; set; }

    /// <summary>
    /// LastFailed and FailedAttempts are written by the native SQL in VerifyLogin rather than
    /// through the mapped entity, so a User already loaded in a session does not see those changes.
    /// </summary>
    public virtual DateTime? LastFailed { get; set; }

    public virtual int FailedAttempts { get; set; }

    /// <summary>
    /// GetUsersForIdentityProvider filters on this value.
    /// </summary>
    public virtual Guid? IdentityProviderId { get; set; }

    public virtual bool IsIdpAdmin { get; set; }

    /// <summary>
    /// Cleared together with TokenExpireTime after a successful verified login when VerifyLogin's
    /// resetToken argument is true; GetUserByResetToken matches on this value.
    /// </summary>
    public virtual string ResetToken { get; set; }

    public virtual bool HasProfileImg { get; set; }

    public virtual string Nickname { get; set; }

    public virtual string Bio { get; set; }

    public virtual DateTime? TokenExpireTime { get; set; }

    /// <summary>
    /// Non-null marks the account deactivated. Most lookups exclude such users unless
    /// includeDeactivated is true, and VerifyLogin reports UserDeactivated only when the password
    /// matches.
    /// </summary>
    public virtual DateTime? DeactivatedOn { get; set; }

    public virtual bool IsHidden { get; set; }

    public virtual bool IsRpEnterprise { get; set; }

    /// <summary>
    /// Set by Whitelist; IsWhitelisted and GetTrialDays read it.
    /// </summary>
    public virtual DateTime? WhitelistDate { get; set; }

    public virtual DateTime ModifiedOn { get; set; }

    public virtual bool ActivationEmailSent { get; set; }

    public virtual bool WelcomeEmailSent { get; set; }

    public virtual string LocalTimeZone { get; set; }

    /// <summary>
    /// Null means no trial has started; GetTrialDays then returns 0 for users who would otherwise
    /// get a trial.
    /// </summary>
    public virtual DateTime? TrialStartDate { get; set; }

    /// <summary>
    /// False means the scoped lookups find this user under VALDERO_SUBINSTANCE_ID; true means they
    /// find it only through a membership join.
    /// </summary>
    public virtual bool IsSubInstance { get; set; }

    /// <summary>
    /// One entry per organization membership. Every lookup uses SingleOrDefault on the sub-instance
    /// id, which throws if two entries share a sub-instance, so AddToSubInstance reuses an existing
    /// entry rather than adding another.
    /// </summary>
    public virtual ISet<UserToSubInstance> UserToSubInstances { get; set; } = new HashSet<UserToSubInstance>();

    private static readonly Regex _DeletedEmailRegex = new Regex(@"^DELETED\..+@DELETED\..+$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Same value as IsSubInstance; the role setters and the visitor logic read this name.
    /// </summary>
    public virtual bool IsSubInstanceUser => IsSubInstance;

    public virtual DateTime? RpAutoExpireDate { get; set; }

    /// <summary>
    /// Returns the membership's CreatedOn, set by AddToSubInstance when the entry was first made,
    /// or null when the user has no membership in that sub-instance.
    /// </summary>
    public virtual DateTime? GetOrganizationJoinedDate(Guid subInstanceId)
    {
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstanceId);
      
      if (t != null)
      {
        return t.CreatedOn;
      }

      return null;
    }

    public virtual UserType GetType(SubInstance subInstance)
    {
      return GetType(subInstance.Id);
    }

    /// <summary>
    /// The special VALDERO_SUBINSTANCE_ID always yields Regular without consulting memberships. Any
    /// other sub-instance the user has not joined also yields Regular, so use GetTypeOrDefault to
    /// tell a non-member apart from a Regular member.
    /// </summary>
    public virtual UserType GetType(Guid subInstanceId)
    {
      if (subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        return UserType.Regular;
      }
      
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstanceId);
      if (t != null)
      {
        return t.Type;
      }
      
      return UserType.Regular;
    }

    public virtual UserType? GetTypeOrDefault(SubInstance subInstance)
    {
      return GetTypeOrDefault(subInstance.Id);
    }

    /// <summary>
    /// Null means no membership in that sub-instance, which HasJoinedOrganization relies on. Unlike
    /// GetType, the special VALDERO_SUBINSTANCE_ID gets no separate handling here.
    /// </summary>
    public virtual UserType? GetTypeOrDefault(Guid subInstanceId)
    {
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstanceId);
      return t?.Type;
    }

    public virtual bool HasJoinedOrganization(SubInstance subInstance)
    {
      return GetTypeOrDefault(subInstance).HasValue;
    }

    public virtual bool HasJoinedOrganization(Guid subInstanceId)
    {
      return GetTypeOrDefault(subInstanceId).HasValue;
    }

    public virtual UserQuaratiaRpRole GetQuaratiaRpRole(SubInstance subInstanceId)
    {
      return GetQuaratiaRpRole(subInstanceId.Id);
    }

    /// <summary>
    /// Non-members get Viewer, the lower of the two distinct roles.
    /// </summary>
    public virtual UserQuaratiaRpRole GetQuaratiaRpRole(Guid subInstanceId)
    {
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstanceId);
      if (t != null)
      {
        return t.QuaratiaRpRole;
      }
      
      return UserQuaratiaRpRole.Viewer;
    }

    public virtual UserCloudRole GetCloudRole(SubInstance subInstanceId)
    {
      return GetCloudRole(subInstanceId.Id);
    }

    /// <summary>
    /// Non-members get Viewer.
    /// </summary>
    public virtual UserCloudRole GetCloudRole(Guid subInstanceId)
    {
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstanceId);

      if (t != null)
      {
        return t.CloudRole;
      }

      return UserCloudRole.Viewer;
    }

    public virtual CloudSeat GetCloudSeat(SubInstance subInstance)
    {
      return GetCloudSeat(subInstance.Id);
    }
    
    /// <summary>
    /// Non-members get None.
    /// </summary>
    public virtual CloudSeat GetCloudSeat(Guid subInstanceId)
    {
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstanceId);

      if (t != null)
      {
        return t.CloudSeat;
      }

      return CloudSeat.None;
    }

    /// <summary>
    /// True only when a membership exists and both its cloud role and its cloud seat are Author;
    /// setting one of them alone is not enough.
    /// </summary>
    public virtual bool IsCloudAuthorSeatAssigned(SubInstance subInstance)
    {
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstance.Id);

      return t != null && t.CloudRole == UserCloudRole.Author && t.CloudSeat == CloudSeat.Author;
    }

    /// <summary>
    /// Reports whether CloudAutoExpireDate holds any value, whatever the date.
    /// SetOrganizationCloudUserSeatExpired stamps it with the current time and
    /// ClearOrganizationCloudUserSeatExpired sets it back to null.
    /// </summary>
    public virtual bool IsCloudAuthorSeatExpired(SubInstance subInstance)
    {
      return UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstance.Id).CloudAutoExpireDate.HasValue;
    }
    
    /// <summary>
    /// Builds an unsaved user with the given verification flag; Id is left at its default and no
    /// memberships are created. The email is stored trimmed via SetEmail.
    /// </summary>
    public static User CreateQuaratiaAccount(string email, bool verified, bool isSubInstance)
    {
      var user = new User
      {
        Verified = verified,
        ModifiedOn = DateTime.UtcNow,
        IsSubInstance = isSubInstance
      };
      
      user.SetEmail(email);

      return user;
    }

    /// <summary>
    /// Changes only the type; the other roles on the membership stay as they are.
    /// </summary>
    public virtual void SetOrganizationUserType(SubInstance subInstance, UserType type)
    {
      SetOrganizationRoles(subInstance.Id, null, type);
    }
    
    public virtual void SetOrganizationUserType(Guid subInstanceId, UserType type)
    {
      SetOrganizationRoles(subInstanceId, null, type);
    }

    public virtual void SetOrganizationQuaratiaRpRole(SubInstance subInstance, UserQuaratiaRpRole quaratiaRpRole)
    {
      SetOrganizationRoles(subInstance.Id, quaratiaRpRole);
    }

    /// <summary>
    /// Two overloads share this name: this one sets the cloud role and the next sets the cloud
    /// seat, chosen by the enum type of the second argument.
    /// </summary>
    public virtual void SetOrganizationCloudRole(SubInstance subInstance, UserCloudRole userCloudRole)
    {
      SetOrganizationRoles(subInstance.Id, null, null, userCloudRole);
    }

    public virtual void SetOrganizationCloudRole(SubInstance subInstance, CloudSeat cloudSeat)
    {
      SetOrganizationRoles(subInstance.Id, null, null, null, cloudSeat);
    }

    /// <summary>
    /// Refuses the special sub-instance and non-members with ArgumentException. Otherwise it stamps
    /// the expiry with the current UTC time, which IsCloudAuthorSeatExpired then reports as true.
    /// </summary>
    public virtual void SetOrganizationCloudUserSeatExpired(SubInstance subInstance)
    {
      if (subInstance.Id == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        throw new ArgumentException("Unable to set roles for Cloud instance");
      }
      
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstance.Id);

      if (t == null)
      {
        throw new ArgumentException("User is not a member of the organization");
      }

      t.CloudAutoExpireDate = DateTime.UtcNow;
    }

    /// <summary>
    /// Runs the same checks as SetOrganizationCloudUserSeatExpired; nulling the date makes
    /// IsCloudAuthorSeatExpired false again.
    /// </summary>
    public virtual void ClearOrganizationCloudUserSeatExpired(SubInstance subInstance)
    {
      if (subInstance.Id == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        throw new ArgumentException("Unable to set roles for Cloud instance");
      }
      
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstance.Id);
      if (t == null)
      {
        throw new ArgumentException("User is not a member of the organization");
      }

      t.CloudAutoExpireDate = null;
    }

    public virtual void SetOrganizationRoles(SubInstance subInstance, UserQuaratiaRpRole? userQuaratiaRpRole = null, UserType? userType = null, UserCloudRole? userCloudRole = null, CloudSeat? cloudSeat = null)
    {
      SetOrganizationRoles(subInstance.Id, userQuaratiaRpRole, userType, userCloudRole, cloudSeat);
    }

    /// <summary>
    /// Updates an existing membership only, leaving any role passed as null at its current value.
    /// Throws ArgumentException for the special VALDERO_SUBINSTANCE_ID or when the user has no
    /// membership there; AddToSubInstance is the way to create one.
    /// </summary>
    public virtual void SetOrganizationRoles(
      Guid subInstanceId,
      UserQuaratiaRpRole? userQuaratiaRpRole = null,
      UserType? userType = null,
      UserCloudRole? userCloudRole = null,
      CloudSeat? cloudSeat = null)
    {
      if (subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        throw new ArgumentException("Unable to set roles for Cloud instance");
      }
      
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstanceId);
      if (t == null)
      {
        throw new ArgumentException("User is not a member of the organization");
      }

      // The private overload takes the user type before the role, the reverse of this method's
      // parameter order, so the first two arguments appear swapped here and must stay in this
      // order.
      SetOrganizationRoles(t, userType, userQuaratiaRpRole, userCloudRole, cloudSeat);

    }

    /// <summary>
    /// Creates the membership when missing, stamping CreatedOn with the current UTC time, then
    /// applies any non-null roles. An existing membership is only updated, so repeated calls never
    /// add a second entry. The user's Id must already be set, because it is copied into UserId.
    /// </summary>
    public virtual void AddToSubInstance(Guid subInstanceId, ISession session,
      UserQuaratiaRpRole? userQuaratiaRpRole = null,
      UserType? userType = null,
      UserCloudRole? userCloudRole = null,
      CloudSeat? cloudSeat = null)
    {
      if (subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        throw new ArgumentException("Unable to add users to Cloud instance");
      }
      
      var t = UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == subInstanceId);
      if (t == null)
      {
        t = new UserToSubInstance
        {
          UserId = Id,
          SubInstance = session.Load<SubInstance>(subInstanceId),
          CreatedOn = DateTime.UtcNow,
        };

        UserToSubInstances.Add(t);
      }

      // A new membership keeps the UserToSubInstance defaults for any role passed as null.
      SetOrganizationRoles(t, userType, userQuaratiaRpRole, userCloudRole, cloudSeat);

    }

    /// <summary>
    /// Shared by the public setters, and each null argument leaves its field untouched. Technical
    /// Admin is refused for users whose IsSubInstance is false. That check runs before any field is
    /// written, so a rejected call changes nothing.
    /// </summary>
    private void SetOrganizationRoles(UserToSubInstance uts, UserType? userType, UserQuaratiaRpRole? quaratiaRpRole, UserCloudRole? cloudRole, CloudSeat? cloudSeat)
    {
      if (userType != null)
      {
        if (!IsSubInstanceUser && userType == UserType.SubInstanceTechnicalAdmin)
        {
          throw new ArgumentException("Unable to add Technical Admins to the Organization in Cloud");
        }
        
        uts.Type = userType.Value;
      }

      if (quaratiaRpRole != null)
      {
        uts.QuaratiaRpRole = quaratiaRpRole.Value;
      }

      if (cloudRole != null)
      {
        uts.CloudRole = cloudRole.Value;
      }

      if (cloudSeat != null)
      {
        uts.CloudSeat = cloudSeat.Value;
      }
    }

    /// <summary>
    /// Unlike CreateQuaratiaAccount, the caller supplies the Id and Verified stays false.
    /// </summary>
    public static User CreateValdeRoAccount(Guid quaratiaId, string email, bool isSubInstance)
    {
      var user = new User
      {
        Id = quaratiaId,
        ModifiedOn = DateTime.UtcNow,
        IsSubInstance = isSubInstance,
      };
      
      user.SetEmail(email);

      return user;
    }

    /// <summary>
    /// Clearing _DisplayEmail drops any display override, so DisplayEmail falls back to the new
    /// Email.
    /// </summary>
    public virtual void SetEmail(string email)
    {
      var trimmed = email.Trim();

      Email = trimmed;
      _DisplayEmail = null;
    }

    /// <summary>
    /// Returns false for null, empty or unparseable input, because MailAddress throws on a
    /// malformed address and the catch turns that into false. With allowQuaratiaEmail true any
    /// parseable address passes; otherwise an address whose lower-cased form contains the reserved
    /// domain is refused.
    /// </summary>
    public static bool IsAllowedEmail(string email, bool allowQuaratiaEmail = false)
    {
      if (string.IsNullOrEmpty(email))
      {
        return false;
      }

      var trimmed = email.Trim();

      try
      {
        var address = new MailAddress(trimmed);

        // Always allow @quaratia.com email domain to be registered.
        //
        if (allowQuaratiaEmail)
        {
          return true;
        }

        // Uses Contains rather than EndsWith, so any address holding that substring is refused,
        // including longer domains that begin with it.
        return !address.Address.ToLowerInvariant().Contains("@quaratia.com");
      }
      catch (Exception)
      {
        return false;
      }
    }

    public virtual bool Verified { get; set; }

    /// <summary>
    /// Tries session.Get first, which can be served from the session's first-level cache, and
    /// applies the deactivation filter to that result. The query below runs only when Get found
    /// nothing.
    /// </summary>
    private static User GetByIdFast(Guid userId, ISession session, bool includeDeactivated = false)
    {
      User? user = session.Get<User>(userId);

      if (user != null)
      {
        return (includeDeactivated || user.DeactivatedOn == null) ? user : null;
      }

      var query = session.QueryOver<User>().Where(u => u.Id == userId);

      if (!includeDeactivated)
      {
        query = query.Where(x => x.DeactivatedOn == null);
      }

      return query.SingleOrDefault();
    }

    public static User GetUserByGuid(Guid userId, ISession session, bool includeDeactivated = false)
    {
      return GetByIdFast(userId, session, includeDeactivated);
    }

    /// <summary>
    /// Uses an IN restriction on Id. When includeUserToSubInstance is true the memberships are
    /// join-fetched, which yields one row per membership, so DistinctRootEntity collapses those
    /// rows back to one User each.
    /// </summary>
    public static IList<User> GetUsersByGuid(IList<Guid> userIds, ISession session, bool includeDeactivated = false, bool includeUserToSubInstance = false)
    {
      var u = session.QueryOver<User>()
        .WhereRestrictionOn(user => user.Id)
        .IsIn(userIds.ToList());

      if (!includeDeactivated)
      {
        u.And(Restrictions.IsNull("DeactivatedOn"));
      }

      if (includeUserToSubInstance)
      {
        u = u
          .Fetch(SelectMode.Fetch, user => user.UserToSubInstances)
          .TransformUsing(Transformers.DistinctRootEntity);
      }

      return u.List<User>();
    }
    
    /// <summary>
    /// A null or empty email gives null. For VALDERO_SUBINSTANCE_ID only users with IsSubInstance
    /// false are searched; otherwise the join keeps users with a membership in that sub-instance.
    /// QueryOver's SingleOrDefault throws when more than one user matches.
    /// </summary>
    public static User GetUserByEmail(string email, Guid subInstanceId, ISession session, bool includeDeactivated = false)
    {
      if (string.IsNullOrEmpty(email))
      {
        return null;
      }

      User userAlias = null;
      UserToSubInstance utsAlias = null;
      
      var query = session.QueryOver(() => userAlias);
      
      if (subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        query = query.Where(x => !userAlias.IsSubInstance);
      }
      else
      {
        // The join condition holds both the user id and the sub-instance id, so only users with a
        // membership in that one sub-instance survive the inner join.
        query = query.JoinEntityAlias(
          () => utsAlias,
          () => userAlias.Id == utsAlias.UserId &&
                subInstanceId == utsAlias.SubInstance.Id);
      }
      
      // On-Prem lookup is case insensitive
      //
      query = query.Where(AxConfig.ON_PREM ? 
        Restrictions.Eq("Email", email).IgnoreCase() :
        Restrictions.Eq("Email", email));

      if (!includeDeactivated)
      {
        query = query.Where(x => userAlias.DeactivatedOn == null);
      }

      return query.SingleOrDefault();
    }
    
    /// <summary>
    /// Applies the same filters as GetUserByEmail but returns every match; empty input gives null
    /// here, not an empty list.
    /// </summary>
    public static IList<User> GetUsersByEmail(string email, Guid subInstanceId, ISession session, bool includeDeactivated = false)
    {
      if (string.IsNullOrEmpty(email))
      {
        return null;
      }
      
      User userAlias = null;
      UserToSubInstance utsAlias = null;
      
      var query = session.QueryOver(() => userAlias);
      
      if (subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        query = query.Where(x => !userAlias.IsSubInstance);
      }
      else
      {
        query = query.JoinEntityAlias(
          () => utsAlias,
          () => userAlias.Id == utsAlias.UserId &&
                subInstanceId == utsAlias.SubInstance.Id);
      }
      
      // On-Prem lookup is case insensitive
      //
      query = query.Where(AxConfig.ON_PREM ? 
        Restrictions.Eq("Email", email).IgnoreCase() : 
        Restrictions.Eq("Email", email));

      if (!includeDeactivated)
      {
        query = query.Where(x => userAlias.DeactivatedOn == null);
      }

      return query.List<User>();
    }
    
    /// <summary>
    /// Null or empty input gives an empty list. The IN restriction adds no IgnoreCase on any
    /// deployment, unlike the single-address lookups.
    /// </summary>
    public static IList<User> GetUsersByEmail(IList<string> emails, Guid subInstanceId, ISession session, bool includeDeactivated = false)
    {
      if (emails == null || emails.Count == 0)
      {
        return new List<User>();
      }
      
      User userAlias = null;
      UserToSubInstance utsAlias = null;
      
      var query = session.QueryOver(() => userAlias);
      
      if (subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        query = query.Where(x => !userAlias.IsSubInstance);
      }
      else
      {
        query = query.JoinEntityAlias(
          () => utsAlias,
          () => userAlias.Id == utsAlias.UserId &&
                subInstanceId == utsAlias.SubInstance.Id);
      }
      
      query = query
        .WhereRestrictionOn(user => user.Email)
        .IsIn(emails.ToArray());

      if (!includeDeactivated)
      {
        query = query.Where(x => userAlias.DeactivatedOn == null);
      }

      return query.List<User>();
    }

    /// <summary>
    /// Scoped like the email lookups and matching only on ResetToken; neither DeactivatedOn nor
    /// TokenExpireTime appears in this query. SingleOrDefault throws if more than one user holds
    /// the token.
    /// </summary>
    public static User GetUserByResetToken(Guid subInstanceId, string resetToken, ISession session)
    {
      User userAlias = null;
      UserToSubInstance utsAlias = null;
      
      var query = session.QueryOver(() => userAlias);
      
      if (subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID)
      {
        query = query.Where(x => !userAlias.IsSubInstance);
      }
      else
      {
        query = query.JoinEntityAlias(
          () => utsAlias,
          () => userAlias.Id == utsAlias.UserId &&
                subInstanceId == utsAlias.SubInstance.Id);
      }

      query = query.Where(n => userAlias.ResetToken == resetToken);
        
      return query.SingleOrDefault();
    }

    /// <summary>
    /// No DeactivatedOn filter is applied, so deactivated users are included.
    /// </summary>
    public static IList<User> GetUsersForIdentityProvider(Guid identityProviderId, ISession session)
    {
      return session.QueryOver<User>().Where(user => user.IdentityProviderId == identityProviderId).List();
    }

    /// <summary>
    /// Prefixed to a clear password by GetHashForClearPass before hashing.
    /// </summary>
    public const string GLOBAL_SALT = "quaratia";

    /// <summary>
    /// IsWhitelisted holds for this many days from WhitelistDate.
    /// </summary>
    public const double WHITELIST_PERIOD_DAYS = 30;
    /// <summary>
    /// Trial lengths used by GetTrialDays, chosen by AxConfig.ON_PREM.
    /// </summary>
    public const int ON_PREM_TRIAL_PERIOD_DAYS = 60;
    public const int SUB_INSTANCE_TRIAL_PERIOD_DAYS = 30;

    /// <summary>
    /// Together with LOCKOUT_LENGTH this drives the SQL in VerifyLogin: once this many failures
    /// build up inside the lockout window, further updates to the row are blocked.
    /// </summary>
    private const int ATTEMPTS_THRESHOLD = 5;
    /// <summary>
    /// Minutes. VerifyLogin uses it as the lockout window and five times it (75 minutes) as the
    /// amnesty after which the failure count restarts at 1.
    /// </summary>
    public const int LOCKOUT_LENGTH = 15;
    
    /// <summary>
    /// Verify the login by comparing the salt, hashedpassword pair for that user. Also, sets user failed attempts and locks if needed
    /// </summary>
    /// <param name="user"></param>
    /// <param name="clientPasswordHash"> The password hash that the client sent </param>
    /// <param name="calledFromReadOnlyFunc"></param>
    /// <param name="writeSession"> Needs write branch session as this function has writes </param>
    /// <param name="resetToken"></param>
    /// <param name="checkPendingPassword"></param>
    /// <returns></returns>
    public static LoginStatus VerifyLogin(User user, string clientPasswordHash, bool calledFromReadOnlyFunc, ISession writeSession, bool resetToken = true, bool checkPendingPassword = false)
    {
      // Checks run in this order: missing user, then pending (unless checkPendingPassword), then
      // deactivation. Each one returns before any counters are written.
      if (user == null)
      {
        return LoginStatus.UserNotFound;
      }

      if (user.Pending && !checkPendingPassword)
      {
        return LoginStatus.UserPending;
      }

      byte[] hashedInput = user.HashedPassword;
      // Rebuilds the digest SaltAndHash stores: hex text of the stored salt followed by the client
      // hash, UTF-8 encoded, then SHA-512. Changing the recipe in only one of the two methods
      // makes every stored password fail.
      byte[] salted = SHA512.HashData(System.Text.Encoding.UTF8.GetBytes(Encryption.ByteArrayToHexString
        (user.Salt) + clientPasswordHash));

      DateTime threeQCutoff = DateTime.UtcNow.AddMinutes(-(LOCKOUT_LENGTH));
      DateTime tResetCutoff = DateTime.UtcNow.AddMinutes(-(LOCKOUT_LENGTH * 5));

      // FixedTimeEquals takes the same time wherever the first differing byte is, and returns
      // false if the lengths differ.
      bool passwordMatches = CryptographicOperations.FixedTimeEquals(hashedInput, salted);
      
      // A deactivated account is reported only after a correct password. A wrong password for a
      // deactivated account takes the normal failure path and still counts against it.
      if (passwordMatches && user.DeactivatedOn != null)
      {
        return LoginStatus.UserDeactivated;
      }

      // When password is correct, we also reset Attempt records
      
      int writeOp = -1;
      
      // writeOp stays -1 when writeSession is null, so no counters are touched and the result
      // depends on the password alone.
      if (writeSession != null)
      {
        // Name of the database's conditional function, read from configuration and spliced into
        // the failure SQL as a function taking a condition and two results.
        string ifFunction = AxConfig.Current.Database?.IfFunction;

        // Both updates touch the row only when it is not locked, meaning LastFailed is older than
        // 15 minutes or there are fewer than 5 failures. Success clears the counters. On failure
        // the count becomes 1 if it had reached 5 or LastFailed is over 75 minutes old, else it
        // rises by one. Example: 4 failures, the last 5 minutes ago, then a wrong password gives a
        // count of 5. Another wrong try 2 minutes later matches no row, so writeOp is 0. Twenty
        // minutes later the row qualifies again and restarts at 1.
        writeOp = (passwordMatches ? writeSession.CreateSQLQuery(
              "UPDATE valdero_User SET FailedAttempts = 0, LastFailed = null WHERE (LastFailed < :dateCutoff OR FailedAttempts < :attemptsThreshold) AND id = :id;")
            .SetParameter("dateCutoff", threeQCutoff)
            .SetParameter("attemptsThreshold", ATTEMPTS_THRESHOLD)
            .SetParameter("id", user.Id) :
          writeSession.CreateSQLQuery(
              $"UPDATE valdero_User SET FailedAttempts = {ifFunction} /* if */ (FailedAttempts >= :attemptsThreshold OR LastFailed < :amnestyCutoff, 1, FailedAttempts + 1), " +
              "LastFailed = :utcTimestamp " +
              "WHERE (LastFailed < :dateCutoff OR FailedAttempts < :attemptsThreshold)  " +
              "AND id = :id;")
            .SetParameter("dateCutoff", threeQCutoff)
            .SetParameter("amnestyCutoff", tResetCutoff)
            .SetParameter("attemptsThreshold", ATTEMPTS_THRESHOLD)
            .SetParameter("utcTimestamp", DateTime.UtcNow)
            .SetParameter("id", user.Id))
          .ExecuteUpdate();

        // Commits the counter update at once, so it is stored whatever the caller later does with
        // the session. A new transaction is then started so the session still has an open one for
        // the caller.
        writeSession.GetCurrentTransaction().Commit();
        writeSession.BeginTransaction();

        // 3. Reset token when verification is successful
        //
        if (writeOp != 0 & passwordMatches && user.Verified)
        {
          User writeUser = user;

          // When the user came from a read-only session and a separate read database is
          // configured, the entity is reloaded through the write session so the token change below
          // is tracked by the session that writes.
          if (calledFromReadOnlyFunc && AxConfig.Current.HasReadDbDefined)
          {
            writeUser = GetUserByGuid(user.Id, writeSession);
          }

          if (resetToken)
          {
            writeUser.ResetToken = null;
            writeUser.TokenExpireTime = null;
          }
        }
      }

      // Zero rows updated means the lock condition held, so LockedOut is returned even for a
      // correct password.
      if (writeOp == 0)
      {
        // No row was updated, thus LockedOut
        //
        return LoginStatus.LockedOut;
      }

      if (!passwordMatches)
      {
        return LoginStatus.IncorrectPassword;
      }

      return LoginStatus.CorrectPassword;
    }

    /// <summary>
    /// The input is GLOBAL_SALT followed directly by the clear password, with nothing between them.
    /// </summary>
    public static String GetHashForClearPass(String clearPassword)
    {
      return Encryption.GetHashedString(GLOBAL_SALT + clearPassword);
    }

    /// <summary>
    /// Generates a fresh 16-byte salt on every call, so the same password yields a different
    /// HashedPassword each time, and VerifyLogin recomputes the digest with the stored salt. Salt
    /// and hash are set together and must be saved as a pair.
    /// </summary>
    public static void SaltAndHash(User user, string clientPasswordHash)
    {
      byte[] salt = GenRandomBytes(16);

      byte[] passToHash = System.Text.Encoding.UTF8.GetBytes(Encryption.ByteArrayToHexString(salt) + clientPasswordHash);
      // Copy salt with password, to hash- so we now have attributes needed to hash 
      byte[] computedHash = SHA512.HashData(passToHash);

      // Set property as the hashed value obtained above
      user.HashedPassword = computedHash;
      user.Salt = salt;
    }

    private static byte[] GenRandomBytes(int bytes)
    {
      // RandomNumberGenerator is the cryptographic generator, unlike System.Random.
      return RandomNumberGenerator.GetBytes(bytes);
    }
    
    /// <summary>
    /// Hashes the hex text of 32 fresh random bytes as if it were a client hash and keeps nothing
    /// of it, so no caller holds a value that VerifyLogin would accept.
    /// </summary>
    public static void SetRandomPassword(User user)
    {
      string plainText = Encryption.ByteArrayToHexString(GenRandomBytes(32));
      SaltAndHash(user, plainText);
    }

    /// <summary>
    /// Checks if a string is 128 hexadecimal characters long
    /// </summary>
    public static bool IsProbablyHashedPasswordString(string s)
    {
      if (string.IsNullOrEmpty(s))
      {
        return false;
      }
      
      // All hashed passwords within VALDERO are SHA-512- thus 128 chars
      //
      if (s.Length != 128)
      {
        return false;
      }

      // SHA-512 gives 64 bytes, which is 128 hex characters. Length alone is not enough, though: a
      // 128-character string with any letter past f is rejected by IsHexString.
      return IsHexString(s);
    }

    /// <summary>
    /// Accepts both upper- and lower-case hex digits, and returns false at the first character
    /// outside them.
    /// </summary>
    private static bool IsHexString(IEnumerable<char> chars)
    {
      foreach (char c in chars)
      {
        if (!((c >= '0' && c <= '9') ||
              (c >= 'a' && c <= 'f') ||
              (c >= 'A' && c <= 'F')))
        {
          // If we get any character that doesn't match the if
          // predicate; then stop looping as we can be sure that 
          // this version of hash it is not.
          //
          
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Id.ToString("N") gives 32 hex digits without hyphens, and the first two pairs become
    /// folders. For example, an id starting "3f9a" yields "3f/9a/3f9a…".
    /// </summary>
    public virtual string S3UserContentPrefix
    {
      get
      {
        var guidString = Id.ToString("N");

        return $"{guidString.Substring(0, 2)}/{guidString.Substring(2, 2)}/{guidString}";
      }
    }

    /// <summary>
    /// Fills both fields with independent random bytes not derived from any password. The default
    /// 64-byte hash matches the SHA-512 length, so VerifyLogin compares equal-length arrays, yet no
    /// realistic input hashes to these bytes.
    /// </summary>
    public static void GenerateSaltAndPasswordHash(User user, int saltBytes = 16, int hashBytes = 64)
    {
      // Assigning salt
      var salt = GenRandomBytes(saltBytes);
      user.Salt = salt;

      // Generating Random Password Hash Byte of the length 64
      var passwordHashBytes = GenRandomBytes(hashBytes);
      user.HashedPassword = passwordHashBytes;
    }

    /// <summary>
    /// A substring test on the lower-cased DisplayEmail, so a display override, when set, is what
    /// gets checked.
    /// </summary>
    public virtual bool IsQuaratiaAccount()
    {
      return DisplayEmail.ToLowerInvariant().Contains("@quaratia.com");
    }

    /// <summary>
    /// Also true for addresses ending in either of the two listed domains, compared without regard
    /// to case.
    /// </summary>
    public virtual bool IsDebugAccount()
    {
      return IsQuaratiaAccount() ||
             DisplayEmail.ToLowerInvariant().EndsWith("@axuretest.com") ||
             DisplayEmail.ToLowerInvariant().EndsWith("@axurecorp.com");
    }

    /// <summary>
    /// No limit: the result is always int.MaxValue.
    /// </summary>
    public virtual int GetEntryLimit()
    {
      return int.MaxValue;

    }

    public virtual int GetActualMaxFileSize()
    {
      return AxConfig.Current.MaxFileSize;
    }

    /// <summary>
    /// Returns the same configured value as GetActualMaxFileSize.
    /// </summary>
    public virtual int GetDisplayMaxFileSize()
    {
      return GetActualMaxFileSize();
    }

    /// <summary>
    /// Refreshes the date only when none is set or the last one is more than a day old, so repeated
    /// calls within a day keep the original timestamp. For example, a user whitelisted 30 hours ago
    /// is moved to now, while one whitelisted 2 hours ago is left unchanged.
    /// </summary>
    public virtual void Whitelist()
    {
      if (WhitelistDate == null || (DateTime.UtcNow - WhitelistDate.Value).TotalDays > 1)
      {
        WhitelistDate = DateTime.UtcNow;
      }
    }

    /// <summary>
    /// True for under 30 days after WhitelistDate; for example, 29.9 days later it is still true,
    /// and at 30 days it is false.
    /// </summary>
    public virtual bool IsWhitelisted
    {
      get
      {
        if (!WhitelistDate.HasValue)
        {
          return false;
        }

        return (DateTime.UtcNow - WhitelistDate.Value).TotalDays < WHITELIST_PERIOD_DAYS;
      }
    }

    /// <summary>
    /// Returns -1 when no trial applies (Viewer role, not RpEnterprise, or whitelisted), 0 when
    /// none has started or it has run out, and otherwise the days remaining. Example on-prem: a
    /// trial started 45.7 days ago gives (int)45.7 = 45, and 60 minus 45 leaves 15. With the 30-day
    /// period the same start gives -15, which is returned as 0.
    /// </summary>
    public virtual int GetTrialDays(Guid subInstanceId)
    {
      if (GetQuaratiaRpRole(subInstanceId) == UserQuaratiaRpRole.Viewer)
      {
        return -1;
      }

      if (!IsRpEnterprise)
      {
        return -1;
      }

      if (IsRpEnterprise && IsWhitelisted)
      {
        return -1;
      }

      if (TrialStartDate == null)
      {
        return 0;
      }

      int diff = (AxConfig.ON_PREM ? ON_PREM_TRIAL_PERIOD_DAYS : SUB_INSTANCE_TRIAL_PERIOD_DAYS) - 
                 (int)(DateTime.UtcNow - TrialStartDate.Value).TotalDays;

      if (diff <= 0)
      {
        return 0;
      }

      return diff;
    }

    /// <summary>
    /// Both -1 and 0 count as inactive.
    /// </summary>
    public virtual bool IsTrialActive(Guid subInstanceId)
    {
      return GetTrialDays(subInstanceId) > 0;
    }

    /// <summary>
    /// Aliases such as OrgAdmin pass too, since they share the admin values; non-members resolve to
    /// Regular and are not admins.
    /// </summary>
    public virtual bool IsSubInstanceAdmin(Guid subInstanceId)
    {
      return IsAdminType(GetType(subInstanceId));
    }
    
    public virtual bool IsSubInstanceGuest(Guid subInstanceId)
    {
      return IsGuest(GetType(subInstanceId));
    }
    
    public static bool IsAdminType(UserType userType)
    {
      return userType is UserType.SubInstanceSuperAdmin or UserType.SubInstanceTechnicalAdmin or UserType.SubInstanceAdmin;
    }

    public static bool IsMember(UserType userType)
    {
      return userType is UserType.SubInstanceMember;
    }

    public static bool IsGuest(UserType userType)
    {
      return userType is UserType.SubInstanceGuest;
    }

    /// <summary>
    /// Regular, which also covers non-members, counts as neither admin nor non-admin here.
    /// </summary>
    public virtual bool IsSubInstanceNonAdmin(Guid subInstanceId)
    {
      var type = GetType(subInstanceId);

      return type == UserType.SubInstanceMember ||
             type == UserType.SubInstanceGuest;
    }

    /// <summary>
    /// With the default file type this gives, for example, "3f/9a/3f9a…/_profile_/image.png".
    /// </summary>
    public virtual string S3ProfileImgPath(string fileType = "png")
    {
      return $"{S3UserContentPrefix}/{PROFILE_IMG_FOLDER}/image.{fileType}";
    }
    
    private const string PROFILE_IMG_FOLDER = "_profile_";

    /// <summary>
    /// Requires Pending. A pending user whose IsSubInstance is false is always a visitor, while a
    /// pending org user is one only while IsHidden.
    /// </summary>
    public virtual bool IsVisitor
    {
      get
      {
        if (!Pending)
        {
          return false;
        }

        // 1. Org User who is waiting on Approval
        // 2. Org User who has been Hidden by an Admin
        // 3. Non-Org User who has been created by another User
        //
        return !IsSubInstanceUser || IsHidden;
      }
    }

    /// <summary>
    /// Sets Pending, and for org users IsHidden too, so afterwards IsVisitor returns isVisitor for
    /// every user. Org users get SubInstanceGuest whether isVisitor is true or false. That call
    /// throws for non-members and for VALDERO_SUBINSTANCE_ID, and by then Pending and IsHidden are
    /// already set. Becoming a visitor also clears DeactivatedOn.
    /// </summary>
    public virtual void SetIsVisitor(bool isVisitor, Guid subInstanceId, ISession session)
    {
      Pending = isVisitor;

      if (IsSubInstanceUser)
      {
        // Only do the following Org User related work below
        //
        IsHidden = isVisitor;
        SetOrganizationUserType(subInstanceId, UserType.SubInstanceGuest);

        if (isVisitor)
        {
          DeactivatedOn = null;
        }
      }
    }

    /// <summary>
    /// The setter stores an override only; Email itself is unchanged, and SetEmail discards the
    /// override.
    /// </summary>
    public virtual string DisplayEmail
    {
      get => _DisplayEmail ?? Email;
      set => _DisplayEmail = value;
    }

    private string _DisplayEmail;

    /// <summary>
    /// Users whose IsSubInstance is false may always create guests. For org users it depends on
    /// their type in that sub-instance: admins may, members and guests follow the sub-instance's
    /// flags, and Regular users or non-members may not. A null subInstance gives false.
    /// </summary>
    public virtual bool AllowGuestCreation(SubInstance subInstance)
    {
      if (!IsSubInstanceUser)
      {
        return true;
      }

      if (subInstance == null)
      {
        return false;
      }
      
      var type = GetType(subInstance.Id);
      
      if (IsAdminType(type))
      {
        return true;
      }
      
      if (type == UserType.SubInstanceMember)
      {
        return subInstance.MemberAllowGuestCreation;
      }
      
      if (type == UserType.SubInstanceGuest)
      {
        return subInstance.GuestAllowGuestCreation;
      }

      return false;

    }
    
    /// <summary>
    /// Searches across every sub-instance and always ignores case. Unlike the scoped overload, a
    /// null or empty email throws ArgumentException instead of returning null.
    /// </summary>
    public static IList<User> GetUsersByEmail(string email, ISession session, bool includeDeactivated = false)
    {
      ArgumentException.ThrowIfNullOrEmpty(email, "email");
      
      User userAlias = null;
      
      var query = session.QueryOver(() => userAlias)
        .Where(Restrictions.Eq("Email", email).IgnoreCase());

      if (!includeDeactivated)
      {
        query = query.Where(x => userAlias.DeactivatedOn == null);
      }

      return query.List<User>();
    }

    /// <summary>
    /// Regex.IsMatch throws ArgumentNullException when Email is null.
    /// </summary>
    public virtual bool IsManuallyDeleted()
    {
      return _DeletedEmailRegex.IsMatch(Email);
    }
  }
}
