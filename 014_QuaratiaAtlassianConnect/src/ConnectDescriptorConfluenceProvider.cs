/*
 * Supplies the Confluence descriptor: one static definition with a dynamic content macro and a
 * dialog. Each call attaches autoconvert matchers built from the allowed domains. For every
 * non-empty domain, eight URL patterns are generated for https and eight for http, from the bare
 * domain up to five path segments. A pasted link that matches one of them can become the macro,
 * with the URL placed in its link parameter.
 */
using Quaratia.Atlassian.Connect.Models;
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Atlassian.Connect
{
    public class ConnectDescriptorConfluenceProvider : IConnectDescriptorProvider
    {
        private readonly AtlassianOptions _options;
        /// <summary>
        /// One static descriptor is shared by all provider instances. GetConnectDescriptor
        /// overwrites the macro's autoconvert on it each call, and the accessor later fills
        /// baseUrl, lifecycle and key. Scopes and apiMigrations are declared the same way as in the
        /// Jira descriptor.
        /// </summary>
        private static readonly ConnectDescriptor _connectDescriptor = new ConnectDescriptor
        {
            name = "Quaratia for Confluence",
            description = "Planning and prototyping for modern digital projects",
            vendor = new Vendor
            {
                name = "Quaratia",
                url = "https://www.vendor.example/"
            },
            authentication = new Authentication
            {
                type = "jwt"
            },
            links = new Links
            {
                self = "quaratia",
                homepage = "https://www.vendor.example",
                documentation = "https://docs.vendor.example"
            },
            scopes = new string[] { "READ", "WRITE", "DELETE", "ACT_AS_USER" },
            apiMigrations = new ApiMigrations
            {
                gdpr = true,
                contextQsh = true,
                signedInstall = true
            },
            modules = new Modules()
            {
                dynamicContentMacros = new DynamicContentMacros[]
                {
                    new DynamicContentMacros()
                    {
                        // The url template forwards the macro's link and height parameters into
                        // the query string. This macro is the first in the array, which is the one
                        // that receives the matchers.
                        key = "Quaratia-for-Confluence",
                        name = new Value { value = "Quaratia for Confluence" },
                        url = "/confluence/index?link={link}&height={height}",
                        width = "100%",
                        height = "500px",
                        description = new Value { value = "Embed your interactive Quaratia prototypes and UX assets directly within Confluence pages." },
                        outputType = "block",
                        bodyType = "none",
                        featured = true,
                        icon = new Icon{
                            width = 24,
                            height = 24,
                            url = "https://docs.vendor.example/img/rpicon.png"
                        },
                        editor = new MacroEditor
                        {
                            url = "/confluence/configure",
                            editTitle = new Value { value = "Quaratia for Confluence" },
                            insertTitle = new Value { value = "Quaratia for Confluence" },
                            width = "500px",
                            cacheable = true
                        },
                        parameters = new MacroInputParameter[]
                        {
                            new MacroInputParameter
                            {
                                // link is required and height is optional. Their identifiers must
                                // match the {link} and {height} placeholders in the url above, and
                                // link must also match the autoconvert urlParameter.
                                identifier = "link",
                                name = new Value{ value = "link" },
                                description = new Value{ value = "link" },
                                type = "string",
                                required = true
                            },
                            new MacroInputParameter
                            {
                                identifier = "height",
                                name = new Value{ value = "height" },
                                description = new Value{ value = "height" },
                                type = "string",
                                required = false
                            }
                        }
                    }
                },
                dialogs = new List<Dialog>
                {
                    new Dialog
                    {
                        // Opens /confluence/dialog at maximum size.
                        key = "quaratia-confluence-dialog",
                        url = "/confluence/dialog",
                        options = new DialogOptions
                        {
                            size = DialogOptionsSize.Maximum
                        },
                        cacheable = true
                    }
                }
            }
        };

        /// <summary>
        /// Only the Confluence section of the options is kept, and its AllowedDomains drives the
        /// matchers.
        /// </summary>
        public ConnectDescriptorConfluenceProvider(AtlassianConnectOptions options)
        {
            _options = options.Confluence;
        }

        // IConnectDescriptorProvider members
        public ConnectDescriptor GetConnectDescriptor()
        {
            //setup macro matchers
            var matchers = new List<Matcher>();

            //match any subdomain of the allowed domains
            var schemes = new string[] { "https", "http" };
            // Null or empty entries are skipped, and an empty list yields an autoconvert with no
            // matchers.
            foreach (var domain in _options.AllowedDomains)
            {
                if (string.IsNullOrEmpty(domain))
                    continue;

                foreach (var scheme in schemes)
                {
                    var regexMatchers = new Matcher[8] {
                        new Matcher(){ pattern = scheme + $"://{{}}" + domain },
                        new Matcher(){ pattern = scheme + $"://{{}}" + domain + $"/" },
                        new Matcher(){ pattern = scheme + $"://{{}}" + domain + $"/#{{}}" },
                        new Matcher(){ pattern = scheme + $"://{{}}" + domain + $"/{{}}" },
                        new Matcher(){ pattern = scheme + $"://{{}}" + domain + $"/{{}}/{{}}" },
                        new Matcher(){ pattern = scheme + $"://{{}}" + domain + $"/{{}}/{{}}/{{}}" },
                        new Matcher(){ pattern = scheme + $"://{{}}" + domain + $"/{{}}/{{}}/{{}}/{{}}" },
                        new Matcher(){ pattern = scheme + $"://{{}}" + domain + $"/{{}}/{{}}/{{}}/{{}}/{{}}" }
                    };

                    // Each domain adds sixteen matchers, eight per scheme, so two domains give 32.
                    matchers.AddRange(regexMatchers);
                }
            }

            // Links converted by a matcher are placed in the macro's link parameter.
            var autoconvert = new Autoconvert()
            {
                urlParameter = "link",
                matchers = matchers.ToArray()
            };

            // Only the first macro receives the matchers, and they replace any set on the shared
            // object by an earlier call.
            var quaratiaMacro = _connectDescriptor.modules.dynamicContentMacros.FirstOrDefault();
            if (quaratiaMacro != null)
                quaratiaMacro.autoconvert = autoconvert;

            // Returns the shared static instance, not a copy.
            return _connectDescriptor;
        }
    }
}
