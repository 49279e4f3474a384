/*
 * Issues and checks a cookie that turns on profiling for thirty minutes. Set encrypts
 * "userId:ticks" with the session encryption helper and writes it with the shared cookie options
 * and a matching expiry. ValidateRequest reads the cookie, decrypts and parses it, and accepts it
 * only while the ticket is no older than MaxAge. Any decrypt or parse failure counts as invalid
 * rather than throwing to the caller.
 */
using System;
using System.Security.Cryptography;
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Http;


namespace zalledor.Infrastructure.Profiling {
    /// <summary>
    /// Encrypts a user ID to verify future requests and show MiniProfile database traces 
    /// </summary>
    public class ProfilingTicket {
        private static string CookieName = "profiling_enabled";
        private static TimeSpan MaxAge = TimeSpan.FromMinutes(30);

        public ProfilingTicket(Guid userId) : this(userId, DateTime.UtcNow) { }

        public ProfilingTicket(Guid userId, DateTime createdOn) {
            CreatedOn = createdOn;
            UserId = userId;
        }

        public DateTime CreatedOn { get; }
        public Guid UserId { get; }
        /// <summary>
        /// CreatedOn is UTC when issued, while decrypted ticks come back with Unspecified kind.
        /// DateTime subtraction ignores Kind, so the age comes out the same either way.
        /// </summary>
        public TimeSpan Age => DateTime.UtcNow - CreatedOn;
        /// <summary>
        /// A ticket exactly 30 minutes old still passes, because expiry needs strictly more than
        /// MaxAge.
        /// </summary>
        public bool IsExpired => Age > MaxAge;

        public static void Set(User currentUser, HttpContext httpContext) {
            string encryptedTicket = new ProfilingTicket(currentUser.Id).Encrypt(httpContext);
            var options = DefaultCookieOptions.GetCookieOptions(httpContext);
            // The cookie expiry matches MaxAge, but ValidateRequest still checks the ticket's own
            // creation time, so a cookie that is sent after that time is refused anyway.
            options.Expires = new DateTimeOffset(DateTime.UtcNow + MaxAge);
            httpContext.Response.Cookies.Append(CookieName, encryptedTicket, options);
        }

        public static void Clear(HttpContext httpContext) {
            httpContext.Response.Cookies.Delete(ProfilingTicket.CookieName, DefaultCookieOptions.GetCookieOptions(httpContext));
        }

        private string Encrypt(HttpContext httpContext) {
            // A ticket created at tick 638000000000000000 encrypts "<guid>:638000000000000000". A
            // Guid in default format has no colon, so Decrypt splits it into exactly two parts.
            string text = $"{UserId}:{CreatedOn.Ticks}";
            string encrypted = SessionEncryption.SessionEncrypt(httpContext, text);
            return encrypted;
        }

        private static ProfilingTicket Decrypt(HttpContext httpContext, string toDecrypt) {
            string text = SessionEncryption.SessionDecrypt(httpContext, toDecrypt);
            if (!string.IsNullOrEmpty(text)) {
                string[] split = text.Split(':');
                if (split.Length == 2) {
                    Guid userId = Guid.Parse(split[0]);
                    DateTime createdOn = new DateTime(long.Parse(split[1]));
                    return new ProfilingTicket(userId, createdOn);
                }
            }
            return null;
        }

        private static bool TryDecrypt(HttpContext httpContext, string encrypted, out ProfilingTicket ticket) {
            ticket = null;
            try {
                ticket = Decrypt(httpContext, encrypted);
                return ticket != null;
            } catch (Exception) {
                return false;
            }
        }

        public static bool ValidateRequest(HttpRequest request) {
            if (request.Cookies.TryGetValue(CookieName, out var encrypted) &&
                TryDecrypt(request.HttpContext, encrypted, out var ticket) &&
                !ticket.IsExpired) {
                return true;
            }
            return false;
        }
    }
}
