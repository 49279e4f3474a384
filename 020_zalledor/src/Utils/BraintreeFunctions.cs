/*
 * Links application users to payment-gateway customers and emails gateway errors. BraintreeData
 * returns the user's stored record, or creates a gateway customer whose id is a new record's Id.
 * It then saves that record in the current write session and attaches it to the user. It returns
 * null in read-only mode, under the testing environment, for sub-instance requests, or when
 * creation fails twice. SendErrorEmail assembles a timestamp, the customer id, optional text, the
 * current call stack and validation messages into one message and sends it.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Utility;

using Braintree;
using NHibernate;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics;
using zalledor.Extensions;
using System.Linq;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public class BraintreeFunctions
    {
        readonly DbSessionManager _DbSessionManager;
        readonly IHostEnvironment _HostEnvironment;
        readonly IHttpContextAccessor _HttpContextAccessor;

        public BraintreeGateway Gateway { get; }

        public BraintreeFunctions(BraintreeGateway gateway, DbSessionManager dbSessionManager, IHostEnvironment hostEnvironment, IHttpContextAccessor httpContextAccessor)
        {
            Gateway = gateway;
            _DbSessionManager = dbSessionManager;
            _HostEnvironment = hostEnvironment;
            _HttpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Throws when used outside a request, where the accessor has no context.
        /// </summary>
        private HttpContext HttpContext => _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException("HttpContext is required for this operation");


        /// <summary>
        /// Gets braintree subscription data for a particular user.  Will create a new subscription if one does not exist.
        /// Returns null if the current request isSubInstance.
        /// </summary>
        /// <param name="user"></param>
        public async Task<ValdeRo.Model.NH.Braintree> BraintreeData(ValdeRo.Model.NH.User user)
        {
            // For readonly mode user shouldn't get any Braintree data in the session
            if (AxConfig.Current.ReadOnlyMode || _HostEnvironment.IsTesting())
            {
                return null;
            }

            // The context is read only after the read-only and testing checks, so those paths work
            // without a request.
            HttpContext context = HttpContext;
            if (context.IsSubInstance())
            {
                return null;
            }

            ValdeRo.Model.NH.Braintree btData = user.BraintreeInfo;
            if (btData != null)
            {
                return btData;
            }

            // Create everything
            btData = new ValdeRo.Model.NH.Braintree();

            // create customer
            var request = new CustomerRequest
            {
                Id = btData.Id.ToString(),
                Email = user.DisplayEmail,
                FirstName = user.DisplayEmail
            };
            // The new record's Id, read before the record is saved, becomes the gateway customer
            // id, so both share one identifier.
            var resultCreate = await Gateway.Customer.CreateAsync(request);

            if (!resultCreate.IsSuccess())
            {
                Log.Error("Couldn't create customer with `Email` " + user.DisplayEmail + ". Bt message " + resultCreate.Message);

                // Try again without email being set...Sigh...
                request.Email = null;
                // The same request is resent without Email; FirstName still carries the email
                // text.
                resultCreate = await Gateway.Customer.CreateAsync(request);
                if (!resultCreate.IsSuccess())
                {
                    Log.Error("Couldn't create customer without `Email`. Bt message " + resultCreate.Message + ".");
                    // Nothing is saved on failure, so a later call tries creating the customer
                    // again.
                    return null;
                }
            }

            var session = _DbSessionManager.CurrentWrite();
            session.Save(btData);

            // If the user object is not tracked by the write session, the user is reloaded there
            // so the new link is tracked.
            if (session.Contains(user))
            {
                user.BraintreeInfo = btData;
            }
            else
            {
                var user2 = ValdeRo.Model.NH.User.GetUserByGuid(user.Id, session);  //if 2 requests come at same time this could return a null
                user2.BraintreeInfo = btData;
            }

            return btData;
        }

        /// <summary>
        /// Sends an email to developers
        /// </summary>
        public static void SendErrorEmail(System.Collections.Generic.IEnumerable<ValidationError> errors, string subject, string customerId, string messagePrefix = null, bool urgent = false)
        {
            // The timestamp uses the current culture's date format.
            var message = "Error occured at " + DateTime.UtcNow.ToString() + " Coordinated Universal Time \n\n";

            message += "Customer's braintree id: " + (customerId != null ? customerId : "Unknown") + "\n\n";

            if (messagePrefix != null)
            {
                message += "Custom Message:\n" + messagePrefix + "\n\n";
            }

            message += "Call Stack:\n";
            System.Diagnostics.StackFrame[] frames = new StackTrace().GetFrames();
            if (frames != null)
            {
                // Each frame is written as method name and line number; the line is 0 when no
                // debug symbols are present, and SendErrorEmail itself is the first frame.
                message += frames.Aggregate(
                    string.Empty,
                    (current, frame) => current + (frame.GetMethod().Name + ":" +
                                                   frame.GetFileLineNumber().ToString() + "\n"));
            }
            else
            {
                // Falls back to the environment's stack trace text when no frames are available.
                message += System.Environment.StackTrace + "\n";
            }

            if (errors != null)
            {
                message += "\n\n";
                // Each validation error's message goes on its own line after a blank line.
                message = errors.Aggregate(
                    message,
                    (current, error) => current + error.Message + "\n");
            }

            // When urgent is set, a fixed escalation prefix is added to the subject.
            Quaratia.Mailer.Email.Sender.SendEmailToFogbugz(
                urgent ? "CONTACT JANE ROE IMMEDIATELY! " + subject : subject, 
                message);
        }
    }
}
