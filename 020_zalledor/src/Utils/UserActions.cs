/*
 * Finds, creates and keeps in step the local user records for the current request's host or
 * sub-instance, and prepares new accounts with a default organization, workspace and filesystem.
 * Lookups use the read session from DbSessionManager.Current(), and changes go through
 * CurrentWrite(). InsertUserIntoDatabase commits the write transaction and opens a new one, so any
 * change made before it on that session is committed with the new row. Outside the testing
 * environment, account data comes from ProxyAuthentication as an SsoResponse, and
 * SyncOrCreateAxShareUser copies its email, pending, verified, welcome-email and time zone fields
 * onto the local user. License status is read from the portal over HTTP and stored as a user
 * property.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Authentication;
using zalledor.Extensions;
using zalledor.Services;
using zalledor.Services.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NHibernate;
using System;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    /// <summary>
    /// Scoped to one request: most methods read the host and sub-instance from the current
    /// HttpContext. They return null rather than writing when AxConfig is in read-only mode.
    /// </summary>
    public class UserActions
    {
        private readonly IHttpContextAccessor _HttpContextAccessor;
        /// <summary>
        /// Current() is used for reads and CurrentWrite() for anything that saves. A user loaded
        /// through one session is loaded again through the other before it is changed.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        private readonly BraintreeFunctions _BraintreeFunctions;
        private readonly NotificationService _NotificationService;
        private readonly IWebHostEnvironment _HostingEnvironment;
        private readonly System.Net.Http.IHttpClientFactory _HttpClientFactory;
        private readonly IIndexService _IndexService;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly ILogger<UserActions> _Logger;

        public UserActions(
            IHttpContextAccessor httpContextAccessor,
            DbSessionManager dbSessionManager,
            BraintreeFunctions braintreeFunctions,
            NotificationService notificationService,
            System.Net.Http.IHttpClientFactory httpClientFactory,
            IWebHostEnvironment hostingEnvironment,
            IIndexService indexService,
            ProxyAuthentication proxyAuthentication,
            ILogger<UserActions> logger)
        {
            _HttpContextAccessor = httpContextAccessor;
            _DbSessionManager = dbSessionManager;
            _BraintreeFunctions = braintreeFunctions;
            _NotificationService = notificationService;
            _HostingEnvironment = hostingEnvironment;
            _HttpClientFactory = httpClientFactory;
            _IndexService = indexService;
            _ProxyAuthentication = proxyAuthentication;
            _Logger = logger;
        }

        /// <summary>
        /// Throws instead of returning null, so every public method that uses it needs a live
        /// request. ResponseForCreateUser reads the accessor directly so it still works without
        /// one.
        /// </summary>
        private HttpContext HttpContext => _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException("HttpContext is required for this operation");

        /// <summary>
        /// Looks a user up by id or by email, and when create is true inserts a pending user with
        /// only that email. Returns null in read-only mode, or when nothing is found and create is
        /// false.
        /// </summary>
        public async Task<User> GetOrCreate(string emailOrId, bool create = true, bool portalCreate = false, bool includeDeactivated = false)
        {
            var session = _DbSessionManager.Current();

            var context = HttpContext;
            var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(context);

            // A string that parses as a Guid is treated as a user id. Any other string is an
            // email, matched only within the request's sub-instance.
            var user = Guid.TryParse(emailOrId, out var userGuid)
                ? User.GetUserByGuid(userGuid, session, includeDeactivated)
                : User.GetUserByEmail(emailOrId, subInstanceId, session, includeDeactivated);

            if (user == null)
            {
                // Read-only mode stops before any write session is opened, so a missing user comes
                // back as null even when create is true.
                if (AxConfig.Current.ReadOnlyMode)
                {
                    return null;
                }

                if (create)
                {
                    var writeSession = _DbSessionManager.CurrentWrite();

                    // Returns null if another request inserted the same email first; that user is
                    // then read back instead.
                    user = InsertUserIntoDatabase(writeSession, emailOrId, subInstanceId, HostUrlFunctions.IsSubInstance(context));

                    // A null insert means the conditional INSERT matched an existing row, so the
                    // user is read back through the write session, which can see that row.
                    if (user == null)
                    {
                        user = User.GetUserByEmail(emailOrId, subInstanceId, writeSession, includeDeactivated);
                    }
                    else
                    {
                        // Only a freshly inserted row gets a generated salt and hash. It is kept
                        // pending because no password or sign-up has been completed for it.
                        User.GenerateSaltAndPasswordHash(user);
                        user.Pending = true; // Init() sets this to false
                    }
                }

                if (portalCreate)
                {
                    await _BraintreeFunctions.BraintreeData(user);
                }
            }
            else if (portalCreate && user.BraintreeInfo == null)
            {
                await _BraintreeFunctions.BraintreeData(user);
            }

            return user;
        }

        /// <summary>
        /// In the testing environment, the user is made locally through GetOrCreate and wrapped in
        /// an SsoResponse with all options off. Otherwise the whole call is passed to
        /// ProxyAuthentication, including the welcome-email and verification flags.
        /// </summary>
        public async Task<SsoResponse> GetOrCreateQuaratiaUser(string emailOrId, bool makeVerificationUrl = false, bool portalCreate = false, SsoId ssoId = SsoId.ValdeRo, bool includeDeactivated = false, bool doNotSendWelcomeEmail = false)
        {
            if (_HostingEnvironment.IsTesting())
            {
                var context = HttpContext;
                var user = await GetOrCreate(emailOrId, true, false, includeDeactivated);
                return new SsoResponse(user, HostUrlFunctions.GetSubInstanceGuid(context), new SsoResponseOptions(false, false, null));
            }

            return await _ProxyAuthentication.GetOrCreateQuaratiaUser(emailOrId, makeVerificationUrl, portalCreate, ssoId, includeDeactivated, doNotSendWelcomeEmail);
        }

        /// <summary>
        /// Makes the local user match the SSO response: creates it under the SSO user id when
        /// missing, or syncs it when any of the five copied fields differ. Returns null in
        /// read-only mode when no local user exists.
        /// </summary>
        public async Task<User> SyncOrCreateAxShareUser(SsoResponse quaratiaSso, bool createDefaultOrganization, bool includeDeactivated = false)
        {
            var session = _DbSessionManager.Current();

            var context = HttpContext;
            bool isSubInstance = HostUrlFunctions.IsSubInstance(context);
            var subInstanceGuidFromContext = HostUrlFunctions.GetSubInstanceGuid(context);
            var axshareUser = User.GetUserByGuid(quaratiaSso.userId, session, includeDeactivated);
            if (axshareUser == null)
            {
                if (AxConfig.Current.ReadOnlyMode)
                {
                    return null;
                }

                var writeSession = _DbSessionManager.CurrentWrite();

                // Checks again through the write session before creating, so a user already
                // visible there is not created a second time.
                axshareUser = User.GetUserByGuid(quaratiaSso.userId, writeSession, includeDeactivated);
                if (axshareUser == null)
                {
                    if (!isSubInstance)
                    {
                        // On the public instance, older accounts that share this email are brought
                        // in line with their SSO records before the new account is added.
                        await SyncPublicAccountsForEmail(quaratiaSso.userEmail);
                    }

                    // The new local user takes the SSO user id as its own id, so later lookups by
                    // quaratiaSso.userId find it.
                    axshareUser = User.CreateValdeRoAccount(quaratiaSso.userId, quaratiaSso.userEmail, isSubInstance);
                    axshareUser.Pending = quaratiaSso.pending; // Init() sets this to false
                    axshareUser.Verified = quaratiaSso.verified;
                    axshareUser.WelcomeEmailSent = quaratiaSso.welcomeEmailSent;
                    writeSession.Save(axshareUser);

                    // Only public-instance users get a default organization and filesystem here.
                    // Sub-instance users are left as they are.
                    if (!isSubInstance)
                    {
                        await InitializeUser(axshareUser, createDefaultOrganization, writeSession, subInstanceGuidFromContext);
                    }
                }
            }
            else if (axshareUser.Email != quaratiaSso.userEmail ||
                axshareUser.Pending != quaratiaSso.pending ||
                axshareUser.Verified != quaratiaSso.verified ||
                axshareUser.WelcomeEmailSent != quaratiaSso.welcomeEmailSent ||
                axshareUser.LocalTimeZone != quaratiaSso.localTimeZone)
            {
                axshareUser = await SyncAxShareUser(axshareUser, quaratiaSso, includeDeactivated, isSubInstance, createDefaultOrganization, subInstanceGuidFromContext);
            }

            return axshareUser;
        }

        /// <summary>
        /// Finds every public-instance account with this email, including deactivated ones, fetches
        /// their SSO records in one call, and syncs each account whose fields differ.
        /// </summary>
        private async Task SyncPublicAccountsForEmail(string userEmail)
        {
            var writeSession = _DbSessionManager.CurrentWrite();

            var axshareUsers = User.GetUsersByEmail(userEmail, SubInstance.AXSHARE_SUBINSTANCE_ID, writeSession, true).ToList();
            // This is a lazy query over the list. It is enumerated again by the log message, the
            // proxy call and the loop, and gives the same ids each time.
            var axshareIds = axshareUsers.Select(u => u.Id);
            if (axshareUsers.Count > 0)
            {
                _Logger.LogWarning("Email {email} is already associated with accounts {accountIds}", userEmail, string.Join(",", axshareIds));
            }
            var quaratiaUsers = await _ProxyAuthentication.GetQuaratiaUsers(axshareIds);
            var idToAxshareUser = axshareUsers.ToDictionary(u => u.Id, u => u);
            // ToDictionary throws ArgumentException if two returned records share a userId.
            var idToQuaratiaUser = quaratiaUsers.ToDictionary(s => s.userId, s => s);
            foreach (var axshareId in axshareIds)
            {
                var axshareUser = idToAxshareUser[axshareId];
                // An account with no SSO match is logged and skipped, so one missing record does
                // not stop the others from syncing.
                if (!idToQuaratiaUser.TryGetValue(axshareId, out var quaratiaUser))
                {
                    _Logger.LogError("No Quaratia user match for AxShare user {id}|{email}", axshareId, axshareUser.Email);
                    continue;
                }
                if (axshareUser.Email != quaratiaUser.userEmail ||
                    axshareUser.Pending != quaratiaUser.pending ||
                    axshareUser.Verified != quaratiaUser.verified ||
                    axshareUser.WelcomeEmailSent != quaratiaUser.welcomeEmailSent ||
                    axshareUser.LocalTimeZone != quaratiaUser.localTimeZone)
                {
                    _Logger.LogWarning("AxShare user {axshareId}|{axshareEmail} out of sync with Quaratia user {quaratiaId}|{quaratiaEmail}", axshareUser.Id, axshareUser.Email, quaratiaUser.userId, quaratiaUser.userEmail);
                    // Deactivated users are included, and no default organization is requested.
                    // The AXSHARE sub-instance id is used because only public-instance accounts
                    // are in this list.
                    await SyncAxShareUser(axshareUser, quaratiaUser, true, false, false, SubInstance.AXSHARE_SUBINSTANCE_ID);
                }
            }
        }

        /// <summary>
        /// Copies SSO fields onto the user as loaded through the write session, and initializes the
        /// account when a visitor becomes a full user on the public instance. The returned instance
        /// is the reloaded one, not the argument.
        /// </summary>
        private async Task<User> SyncAxShareUser(User axshareUser, SsoResponse quaratiaSso, bool includeDeactivated, bool isSubInstance, bool createDefaultOrganization, Guid subInstanceGuidFromContext)
        {
            if (AxConfig.Current.ReadOnlyMode)
            {
                // In read-only mode, only the in-memory DisplayEmail is set and nothing is saved,
                // so the caller still sees the current email.
                axshareUser.DisplayEmail = quaratiaSso.userEmail;
                return axshareUser;
            }

            var writeSession = _DbSessionManager.CurrentWrite();

            // Reloads through the write session so the changes below are tracked by the session
            // that will save them.
            axshareUser = User.GetUserByGuid(quaratiaSso.userId, writeSession, includeDeactivated);
            // Computed before Pending is overwritten. Example: a visitor whose SSO record now has
            // pending false gives true here, and InitializeUser runs below on the public instance.
            bool becomingFullUser = axshareUser.IsVisitor && !quaratiaSso.pending;
            axshareUser.SetEmail(quaratiaSso.userEmail);
            axshareUser.Pending = quaratiaSso.pending;
            axshareUser.Verified = quaratiaSso.verified;
            axshareUser.WelcomeEmailSent = quaratiaSso.welcomeEmailSent;
            if (axshareUser.LocalTimeZone != quaratiaSso.localTimeZone)
            {
                axshareUser.LocalTimeZone = quaratiaSso.localTimeZone;
            }
            if (becomingFullUser && !isSubInstance)
            {
                await InitializeUser(axshareUser, createDefaultOrganization, writeSession, subInstanceGuidFromContext);
            }
            return axshareUser;
        }

        /// <summary>
        /// Validates a sign-up or invitation, then inserts a new user or completes a pending one,
        /// sets the password hash, and sends at most one welcome email. On any failure the User in
        /// the result is null.
        /// </summary>
        public async Task<(ResponseObject, User)> CreateUserAsync(CreateUserOptions createUserOptions)
        {
            var context = HttpContext;

            // Requests from hosts that are not allowed are refused before any database work.
            var allowedHosts = await HostUrlFunctions.VerifyAllowedHostsAsync(context.Request, "");
            if (!allowedHosts)
            {
                return (ResponseObject.FailWithMessage("Invalid request."), null);
            }

            // An explicit SubInstanceId in the options overrides the one taken from the request
            // host.
            var subInstanceGuid = createUserOptions.SubInstanceId ?? HostUrlFunctions.GetSubInstanceGuid(context);
            var subInstance = SubInstance.GetSubInstanceByGuid(subInstanceGuid, _DbSessionManager.Current());
            // The disposable returned here limits the context switch to this block, and it is
            // disposed on every return below.
            using (HostUrlFunctions.UseSubInstanceContext(context, subInstance))
            {
                string userEmail = (createUserOptions.UserEmail ?? "").Trim();
                var clearTextPass = createUserOptions.Password ?? "";

                var passwordUseExtraRules = HostUrlFunctions.IsSubInstance(context) || createUserOptions.PasswordUseExtraRules;

                var writeSession = _DbSessionManager.CurrentWrite();

                // Deactivated users count too, so their email cannot be registered again.
                var existingUser = User.GetUserByEmail(userEmail, subInstanceGuid, writeSession, true);
                RpErrorTypes errorType = RpErrorTypes.None;

                // Only the first matching check sets the error, so PreventNewUsers hides any email
                // problem.
                if (AxConfig.Current.PreventNewUsers)
                {
                    errorType = RpErrorTypes.PreventNewUsers;
                }
                else if (!User.IsAllowedEmail(userEmail, HostUrlFunctions.IsQuaratiaSubInstance(context, _HostingEnvironment.IsTesting())))
                {
                    errorType = RpErrorTypes.EmailIsInvalid;
                }
                else if (!createUserOptions.AllowToCreateForSubInstance && subInstanceGuid != SubInstance.AXSHARE_SUBINSTANCE_ID)
                {
                    // For a sub-instance that does not allow creation, only an existing user may
                    // go on. A missing user gets CannotCreateUser.
                    errorType = existingUser == null ? RpErrorTypes.CannotCreateUser : RpErrorTypes.None;
                }
                // Validation applies only to clear-text passwords, and SAML users skip it. The
                // value is hashed either way, and an earlier error still makes the method fail
                // below.
                if (errorType == RpErrorTypes.None && createUserOptions.IsClearTextPassword)
                {
                    if (!createUserOptions.NoPasswordShouldSetForSaml)
                    {
                        // Trimming shortens the string only when there is whitespace at either
                        // end. For example, " pass1" has length 6 and its trimmed form has length
                        // 5, which gives TrailingSpaceInPassword.
                        if (clearTextPass.Trim().Length < clearTextPass.Length)
                        {
                            errorType = RpErrorTypes.TrailingSpaceInPassword;
                        }
                        else if (!PasswordGenerator.ValidatePassword(clearTextPass, userEmail, passwordUseExtraRules))
                        {
                            errorType = RpErrorTypes.InvalidPasswordComplexity;
                        }
                    }
                    clearTextPass = User.GetHashForClearPass(clearTextPass);
                }
                // When IsClearTextPassword is false, Password is taken as an existing hash and
                // used as it is after trimming.
                var passHash = (clearTextPass ?? "").Trim();
                // This check can replace an error set above, so an empty password reports
                // EmptyPassword.
                if (string.IsNullOrEmpty(passHash) && !createUserOptions.NoPasswordShouldSetForSaml && !createUserOptions.UseEmptyPassword)
                {
                    errorType = RpErrorTypes.EmptyPassword;
                }

                if (errorType != RpErrorTypes.None)
                {
                    return (ResponseForCreateUser(false, createUserOptions.IsForRp, errorType, passwordUseExtraRules), null);
                }

                // A visitor request succeeds for an existing visitor and returns that user. For
                // any other request, only a pending user may be completed; an active user means
                // the email is taken.
                if (existingUser != null)
                {
                    if (createUserOptions.IsVisitor)
                    {
                        if (existingUser.IsVisitor)
                        {
                            return (ResponseForCreateUser(true, createUserOptions.IsForRp), existingUser);
                        }
                        return (ResponseForCreateUser(false, createUserOptions.IsForRp, RpErrorTypes.EmailAlreadyInUse), null);
                    }
                    if (!existingUser.Pending)
                    {
                        return (ResponseForCreateUser(false, createUserOptions.IsForRp, RpErrorTypes.EmailAlreadyInUse), null);
                    }
                }

                User userToAdd;
                if (existingUser == null)
                {
                    userToAdd = InsertUserIntoDatabase(writeSession, userEmail, subInstanceGuid, subInstance.IsSubInstance);
                    // Null means another insert for this email in the same scope got there first,
                    // and that is reported as EmailAlreadyInUse.
                    if (userToAdd == null)
                    {
                        return (ResponseForCreateUser(false, createUserOptions.IsForRp, RpErrorTypes.EmailAlreadyInUse), null);
                    }
                    if (userToAdd.IsSubInstanceUser)
                    {
                        userToAdd.AddToSubInstance(subInstanceGuid, writeSession, createUserOptions.QuaratiaRpRole, createUserOptions.UserType, createUserOptions.CloudRole, createUserOptions.CloudSeat);
                    }
                    // Visitors are marked for this sub-instance and skip portal billing data.
                    // Every other new user gets it.
                    if (createUserOptions.IsVisitor)
                    {
                        userToAdd.SetIsVisitor(true, subInstanceGuid, writeSession);
                    }
                    else
                    {
                        await _BraintreeFunctions.BraintreeData(userToAdd);
                    }
                }
                else
                {
                    // A pending invitee gets the welcome email once, unless the caller suppressed
                    // it, and is then marked active and verified.
                    if (existingUser.Pending && !existingUser.WelcomeEmailSent && !createUserOptions.DoNotSendWelcomeEmail)
                    {
                        _NotificationService.SendWelcomeEmail(existingUser.Email, HostUrlFunctions.GetEmailContext(context));
                        existingUser.WelcomeEmailSent = true;
                    }
                    existingUser.Pending = false;
                    existingUser.Verified = true; // end-user invitees are already signed in, safe to set verified
                    existingUser.SetEmail(userEmail);
                    userToAdd = existingUser;
                }
                // SAML and empty-password users get a generated salt and hash instead of one taken
                // from input.
                if (createUserOptions.NoPasswordShouldSetForSaml || createUserOptions.UseEmptyPassword)
                {
                    User.GenerateSaltAndPasswordHash(userToAdd); // NPE if we call SaltAndHash later
                }
                else
                {
                    User.SaltAndHash(userToAdd, passHash);
                }

                if (!createUserOptions.IsVisitor)
                {
                    // A newly inserted user is still pending here, so this is where a new
                    // non-visitor gets the welcome email. Visitors are left pending.
                    if (userToAdd.Pending && !userToAdd.WelcomeEmailSent && !createUserOptions.DoNotSendWelcomeEmail)
                    {
                        _NotificationService.SendWelcomeEmail(userToAdd.Email, HostUrlFunctions.GetEmailContext(context));
                        userToAdd.WelcomeEmailSent = true;
                    }
                    userToAdd.Pending = false;
                }

                // Runs for both new and existing sub-instance users. For a new user it follows the
                // earlier call, this time without the seat argument.
                if (userToAdd.IsSubInstanceUser)
                {
                    userToAdd.AddToSubInstance(subInstanceGuid, writeSession, createUserOptions.QuaratiaRpRole, createUserOptions.UserType, createUserOptions.CloudRole);
                }

                if (createUserOptions.IdentityProviderId != null)
                {
                    // This user is from SSO, make connection between identity provider and this user
                    userToAdd.IdentityProviderId = createUserOptions.IdentityProviderId;
                    userToAdd.IsIdpAdmin = createUserOptions.IsIdpAdmin;
                }

                if (createUserOptions.IsRpEnterprise)
                {
                    userToAdd.IsRpEnterprise = true;
                }

                if (!subInstance.IsSubInstance && !createUserOptions.IsVisitor)
                {
                    // A default organization is requested only when the user has no sub-instance
                    // links, so invited members of an organization do not get one.
                    await InitializeUser(userToAdd, !userToAdd.UserToSubInstances.Any(), writeSession, subInstanceGuid);
                }

                return (ResponseForCreateUser(true, createUserOptions.IsForRp), userToAdd);
            }
        }

        /// <summary>
        /// Inserts a pending user with a new id only if no matching user exists, and returns it
        /// loaded through the session. Returns null when a match already exists.
        /// </summary>
        private static User InsertUserIntoDatabase(ISession writeSession, string email, Guid subInstanceId, bool isSubInstance)
        {
            var userId = Guid.NewGuid();
            // INSERT ... SELECT ... WHERE NOT EXISTS does the existence check and the insert in
            // one statement, so the check and the write cannot be split apart.
            var stBase = @"INSERT INTO valdero_User (id, Email, Pending, Verified, ActivationEmailSent, IsSubInstance)
    SELECT a.id, a.Email, a.Pending, a.Verified, a.ActivationEmailSent, a.IsSubInstance
        FROM (SELECT :id id, :email Email, 'Y' Pending, 1 Verified, 0 ActivationEmailSent, :isSubInstance IsSubInstance) a 
    WHERE NOT EXISTS";

            // A public user matches any non-sub-instance row with this email. A sub-instance user
            // matches only a sub-instance row with this email that is already linked to the given
            // sub-instance.
            var existingUserNonSubInstanceCheck = "(SELECT 1 FROM valdero_User WHERE Email=:email AND IsSubInstance=0)";
            var existingUserSubInstanceCheck = @"(SELECT 1 FROM valdero_User
                INNER JOIN valdero_UserToSubInstance
                ON valdero_User.Id = valdero_UserToSubInstance.UserId
                WHERE valdero_User.Email=:email
                AND valdero_User.IsSubInstance=1
                AND valdero_UserToSubInstance.SubInstanceId=:subInstanceId)";

            var st = isSubInstance
                ? $"{stBase} {existingUserSubInstanceCheck}"
                : $"{stBase} {existingUserNonSubInstanceCheck}";

            var dbInserted = writeSession
                .CreateSQLQuery(st)
                .SetParameter("id", userId)
                .SetParameter("email", email)
                .SetParameter("isSubInstance", isSubInstance);

            // The :subInstanceId parameter appears only in the sub-instance check, so it is bound
            // only for that query.
            if (isSubInstance)
            {
                dbInserted.SetParameter("subInstanceId", subInstanceId);
            }

            var dbInsertResult = dbInserted.ExecuteUpdate();

            // ExecuteUpdate returns the number of rows inserted, so zero means the NOT EXISTS test
            // found a match.
            if (dbInsertResult == 0)
            {
                return null;
            }
            // Commits everything pending on this write session, not just the insert, and then
            // opens a new transaction for the caller's later changes.
            writeSession.GetCurrentTransaction().Commit();
            writeSession.BeginTransaction();
            // need to refetch because commit flushes changes to db
            var user = User.GetUserByGuid(userId, writeSession, true);
            // The row was inserted with Verified 1, and the loaded entity is set to match in
            // memory.
            user.Verified = true;
            return user;
        }

        /// <summary>
        /// Gives a user a default organization with a first workspace when asked and allowed, and a
        /// default filesystem when the user has none. Each new root folder is indexed. Does nothing
        /// in account-service-only mode.
        /// </summary>
        public async Task InitializeUser(User userToAdd, bool createDefaultOrganization, ISession session, Guid subInstanceIdFromContext)
        {
            if (AxConfig.Current.AccountServiceOnly)
            {
                return;
            }
            // The organization is created only for a public, non-visitor user with no sub-instance
            // links, so calling this again for a linked user adds no second organization.
            if (createDefaultOrganization && !userToAdd.IsSubInstanceUser && !userToAdd.IsVisitor && !userToAdd.UserToSubInstances.Any())
            {
                // create default sub instance and workspace
                var subInstance = SubInstance.CreateDefaultOrganization(userToAdd, session);
                // The workspace is mapped to the new organization by its id, served HTTPS-only,
                // and given a root folder that the index service is told about.
                var workspace = Filesystem.Create(userToAdd, Filesystem.FIRST_WORKSPACE_NAME, session, FilesystemDefaultMappingType.Organization, subInstance.Id);
                workspace.HttpsOnly = true;
                var rootNode = FilesystemNode.CreateRootFolderForFilesystem(workspace, session);
                await _IndexService.IndexNewNode(rootNode, userToAdd);
            }

            // Runs whether or not an organization was just made, so every initialized user ends
            // with a default filesystem, created under the sub-instance id passed in.
            var filesystem = Filesystem.GetUserDefaultFilesystem(userToAdd, session);
            if (filesystem is null)
            {
                var filesystemCreated = Filesystem.CreateUserDefaultFilesystem(userToAdd, session, subInstanceIdFromContext);
                filesystemCreated.HttpsOnly = true;
                var rootNode = FilesystemNode.CreateRootFolderForFilesystem(filesystemCreated, session);
                await _IndexService.IndexNewNode(rootNode, userToAdd);
            }
        }

        /// <summary>
        /// Builds the result for CreateUserAsync. RP callers get an RpResponseObject with an error
        /// type, and others get a plain ResponseObject. Only failures carry a message.
        /// </summary>
        private ResponseObject ResponseForCreateUser(bool success, bool isForRp = false, RpErrorTypes errorType = RpErrorTypes.None, bool passwordUseExtraRules = false)
        {
            if (success)
            {
                if (isForRp)
                {
                    return new RpResponseObject(true, RpErrorTypes.None);
                }
                return ResponseObject.Success;
            }

            var response = ResponseObject.Fail;
            // Reads the accessor directly instead of the throwing HttpContext property, and treats
            // a missing request as the public instance.
            var isSubInstance = _HttpContextAccessor.HttpContext != null && HostUrlFunctions.IsSubInstance(_HttpContextAccessor.HttpContext);
            response.message = GetCreateUserErrorMessage(errorType, isSubInstance, passwordUseExtraRules);

            if (!isForRp)
            {
                return response;
            }
            return new RpResponseObject(response) { ErrorType = errorType };
        }

        /// <summary>
        /// Maps a create-user error to its message, and passes the three password errors to
        /// GetChangePasswordErrorMessage. Any other type, including None, gives an empty string.
        /// </summary>
        public static string GetCreateUserErrorMessage(RpErrorTypes errorType, bool isSubInstance, bool passwordUseExtraRules = false)
        {
            switch (errorType)
            {
                case RpErrorTypes.CannotCreateUser:
                    return "Cannot create user, please contact your System Administrator.";
                case RpErrorTypes.PreventNewUsers:
                    return "Please go to signup.example to sign up for a new account.";
                case RpErrorTypes.EmptyPassword:
                    return "Please enter a password.";
                case RpErrorTypes.EmailIsInvalid:
                    return "The email address is not valid.";
                case RpErrorTypes.EmailAlreadyInUse:
                    return "The email is already in use.";
                case RpErrorTypes.InvalidPasswordComplexity:
                case RpErrorTypes.UserPasswordTooShort:
                case RpErrorTypes.TrailingSpaceInPassword:
                    return GetChangePasswordErrorMessage(errorType, isSubInstance, passwordUseExtraRules);
            }
            return "";
        }

        /// <summary>
        /// Maps password-related errors to messages. The complexity message lists the full rules
        /// only when any of the four extra-rule conditions holds. For example, with
        /// PasswordMinLength 8 on the public instance with no extra rules, it reads "Your password
        /// must contain at least 8 characters."
        /// </summary>
        public static string GetChangePasswordErrorMessage(RpErrorTypes errorType, bool isSubInstance, bool passwordUseExtraRules = false)
        {
            switch (errorType)
            {
                case RpErrorTypes.PasswordForSuperAdmin:
                    return "Cannot change Super Admin's password.";
                case RpErrorTypes.InvalidUser:
                    return "Invalid user. Please refresh page and retry.";
                case RpErrorTypes.PasswordForOtherAdmins:
                    return "Admin cannot change other admins' passwords.";
                case RpErrorTypes.UserPasswordTooShort:
                    return $"Please enter at least {AxConfig.Current.PasswordMinLength} characters for your new password.";
                case RpErrorTypes.TrailingSpaceInPassword:
                    return "Leading and trailing spaces are not allowed in your password.";
                case RpErrorTypes.InvalidPasswordComplexity:
                    if (AxConfig.ON_PREM || AxConfig.Current.PasswordUseExtraRules || passwordUseExtraRules || isSubInstance)
                    {
                        return $"Password must contain minimum {AxConfig.Current.PasswordMinLength} characters incl. uppercase, lowercase, and a number, and may not contain your email or repeating patterns (e.g. 123, aaa).";
                    }
                    else
                    {
                        return $"Your password must contain at least {AxConfig.Current.PasswordMinLength} characters.";
                    }
                default:
                    return "";
            }
        }

        /// <summary>
        /// Get the license info for this user from the portal. Updates the DB if successful. Returns the license info if call succeeded.
        /// </summary>
        public async Task<ResponseObject> GetOrUpdateUserLicenseInfo(User user)
        {
            var success = ResponseObject.Success;
            var hadRpLicense = await UserProperty.Get(user, "HadRpLicense", _DbSessionManager.Current());
            // A stored property whose Value is not null counts as a known license, so the portal
            // is called at most until the first success.
            if (hadRpLicense != null && hadRpLicense.Value is not null)
            {
                return success;
            }

            if (AxConfig.Current.ReadOnlyMode)
            {
                return null;
            }

            try
            {
                var url = $"{AxConfig.Current.QuaratiaPortalUrl}/licensing/GetCloudUserInfo";
                var client = _HttpClientFactory.CreateClient("Security Token - Fast Timeout");
                // Sends a JSON body with only the user id.
                var content = JsonContent.Create(new { userId = user.Id });
                var response = await client.PostAsync(url, content);
                var rtrn = await response.Content.ReadAsStringAsync();

                // The HTTP status code is not checked. The decision rests only on whether the body
                // deserializes and what it says.
                var responseObject = JsonConvert.DeserializeObject<ResponseObject>(rtrn);
                if (responseObject == null)
                {
                    Log.Error("Portal GetCloudUserInfo returned invalid data");
                    return null;
                }

                if (responseObject.success)
                {
                    // Saves a JSON object with the flag and the UTC time of the check, so later
                    // calls stop at the property check above.
                    dynamic data = new { HadRpLicense = true, DateSaved = DateTime.UtcNow };
                    await UserProperty.Set(user, "HadRpLicense", JsonConvert.SerializeObject(data), _DbSessionManager.CurrentWrite());

                    return success;
                }

                if (!string.IsNullOrEmpty(responseObject.errorMessage))
                {
                    Log.Error($"Portal GetCloudUserInfo returned error. Portal message: {responseObject.errorMessage}");
                    return null;
                }

                return ResponseObject.Fail;
            }
            catch (Exception e)
            {
                // Network errors, timeouts from the named client and malformed JSON all land here.
                // They are logged with the exception message only and produce null.
                Log.Error($"Portal GetCloudUserInfo failed. Exception message: {e.Message}");
            }

            return null;
        }
    }
}
