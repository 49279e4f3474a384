/*
 * Gives sub-instance administrators diagnostic endpoints: a stats page, a debug generation result
 * for an id and optional version, and a test-email form with its POST handler. Every action
 * carries the Authentication, SubInstanceAuth and SubInstanceOnly attributes, and the two email
 * actions also let TechnicalAdmin in. TestEmailPost copies the stored on-prem SMTP and sender
 * settings into a test model and sends one message to the address from the form. Send failures are
 * shown through ViewData instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc;
using zalledor.Authentication;
using zalledor.Utils;
using NHibernate;
using ValdeRo.Config;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Mailer.Templates.Rendering;
using zalledor.Extensions;

namespace zalledor.Controllers
{
    public class DebugController : BaseController
    {
        private readonly IEmailRenderer _EmailRenderer;
        private readonly IEmailService _EmailService;

        public DebugController(IEmailRenderer emailRenderer, IEmailService emailService)
        {
            _EmailRenderer = emailRenderer;
            _EmailService = emailService;
        }

        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin)]
        [SubInstanceOnly]
        public ActionResult Stats()
        {
            return View();
        }

        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin)]
        [SubInstanceOnly]
        public ActionResult DebugGenerate(User currentUser, string id, int? genVersion)
        {
            // The action only passes id and genVersion on. All the work happens when
            // DebugGenerationResult executes.
            return new DebugGenerationResult(id, genVersion);
        }

        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [SubInstanceOnly]
        public ActionResult TestEmail()
        {
            return View();
        }

        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [SubInstanceOnly]
        public async Task<ActionResult> TestEmailPost()
        {
            var testToAddress = Request.Form["emailAddress"];
            var config = OnPremConfiguration.Current;
            // If no SMTP port is configured, the port in the test model is 0.
            var smtpConfiguration = new SettingsTestEmailModel()
            {
                SmtpHost = config.SmtpHost,
                SmtpPort = config.SmtpPort ?? 0,
                SmtpSsl = config.SmtpSsl,
                SmtpLogin = config.SmtpLogin,
                SmtpPassword = config.SmtpPassword,
                SenderEmail = config.EmailSenderAddress,
                SenderName = config.EmailSender,
            };
            
            // Any exception from sending is caught and passed to the view as ViewData "success"
            // false plus the exception. On success neither key is set.
            try
            {
                await _EmailService.SendTestEmail(testToAddress, smtpConfiguration, HostUrlFunctions.GetEmailContext(HttpContext));
            }
            catch (Exception ex)
            {
                ViewData["success"] = false;
                ViewData["exception"] = ex;
            }
            return View();
        }
    }
}
