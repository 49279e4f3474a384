/*
 * Mutable settings object with no logic of its own. Its booleans default to false and its nullable
 * Guid and enum properties default to null, so a caller that sets nothing gets every flag off and
 * every optional value absent.
 */
using System;
using ValdeRo.Model.NH;

namespace zalledor.Utils {

    public class CreateUserOptions
    {
        public string UserEmail { get; set; }

        public string Password { get; set; }

        public bool IsClearTextPassword { get; set; }

        public bool PasswordUseExtraRules { get; set; }

        public bool NoPasswordShouldSetForSaml { get; set; }

        public bool UseEmptyPassword { get; set; }

        public bool AllowToCreateForSubInstance { get; set; }

        public bool IsForRp { get; set; }

        public Guid? SubInstanceId { get; set; }

        /// <summary>
        /// The nullable type, role and seat properties use enums nested in User, so null stays
        /// distinct from every enum value.
        /// </summary>
        public User.UserType? UserType { get; set; }

        public User.UserQuaratiaRpRole? QuaratiaRpRole { get; set; }

        public User.UserCloudRole? CloudRole { get; set; }

        public User.CloudSeat? CloudSeat { get; set; }

        public Guid? IdentityProviderId { get; set; }

        public bool IsIdpAdmin { get; set; }

        public bool IsVisitor { get; set; }

        public bool DoNotSendWelcomeEmail { get; set; }

        public bool IsRpEnterprise { get; set; }
    }
}
