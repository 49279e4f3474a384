// The assembly attribute is what MVC reads to find a compiled view by its path.
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Support_InstanceConfig), @"mvc.1.0.view", @"/Views/Support/InstanceConfig.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using Quaratia.Cloud.Mailer.Templates;
    using Quaratia.Cloud.Profiling;
    using ValdeRo.Config;
    using zalledor.Models;
    using zalledor.Security;
    using zalledor.Services;
    using ValdeRo.Utility;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ModelBinding;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.Net.Http.Headers;
    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.SqlCommand;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Claims;
    using System.Security.Cryptography;
    using System.Text.Encodings.Web;
    using System.Web;

    /// <summary>
    /// Renders the support page used to create an instance, or load an existing one by domain
    /// prefix, and then send changes for it through AJAX posts. The model type is dynamic and no
    /// model is read. The only server value used is ViewBag.RealeseNotesDate.
    /// CreateNewOnMetadataUpdate makes hot reload create a new type for an edited view instead of
    /// patching this one in place.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Support/InstanceConfig.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Support_InstanceConfig : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        /// <summary>
        /// RazorInject properties are set by the view activator from dependency injection before
        /// ExecuteAsync runs. The private setters leave that activator as the only writer.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// URL helper injected for the page. The script below posts to fixed '/_support/...' paths
        /// typed into the markup.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        /// <summary>
        /// View component helper injected with the other page helpers.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        /// <summary>
        /// JSON helper injected with the other page helpers.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// HTML helper typed to the page's dynamic model.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in one pass into the buffered view output. The markup comes first
        /// as literals, and the release-notes date is then set as the only dynamic value. On the
        /// client, every action button except Create and Get Info sends the instance id kept in the
        /// script. That id stays empty until Create or Get Info returns success, so those actions
        /// must run first.
        /// </summary>
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
            // Leading line break that starts the body output.
            WriteLiteral("\r\n");
            // Content for the layout's TitleContent section. The layout calls it while it renders,
            // after this method has returned. If a layout renders no TitleContent section, MVC
            // throws, because any section that is defined must be rendered or ignored.
            DefineSection("TitleContent", async() => {
                // Title text as the layout's section will show it.
                WriteLiteral("\r\n    Instance configuration\r\n");
            }
            );
            // Script and markup. currentDomainId is set only in domainInfoReturnHandler on
            // success. The change, license and extend-trial posts send that value. clearFields is
            // a hoisted function declaration, so handlers defined above it can call it. It empties
            // every span, clears the inputs and clicks the "All" radio, which fires change and
            // disables the emails textarea. Create trims and requires all three fields, but Get
            // Info posts the raw prefix unchecked. Pressing Enter (key 13) in instanceDomain
            // clicks Get Info. The extend-trial post skips clearFields, so the loaded instance
            // details stay on screen.
            WriteLiteral(@"
<script>
     (function () {
            $(document).ready(function () {
                var currentDomainId = '';

                $('span').css('font-weight', 'bold');

                $('#instanceDomain').keydown(function (event) {
                    if (event.which == '13') {
                        $('#getInstanceInfo').click();
                    }
                });

                var domainInfoReturnHandler = function(response) {
                    if (response.success == false) {
                        $('#subinstanceIdSpan').html('<span style=""color: red;"">Error: ' + response.message + '</span>');
                        return;
                    }

                    currentDomainId = response.instanceId;

                    $('#subinstanceIdSpan').html(response.instanceId);
                    $('#domainSpan').html(response.domainPrefix);
                    $('#sysAdminSpan').text(response.sysAdminEmail);
                    $('#userLimitSpan').text(response.authorLimit);
                    $('#createdOnSpan').text(response.createdOn);
                    $('#numAuthorsSpan').text(response.currentNumUsers);
                    $('#newDomainName').val(response.domainPrefix);
                    $('#extendUsersTrialDate').val('');
                    $('#extendUsersEmails').val('');
                    $('#extendTrialsResult').html('');
                    $('input[name=""extendAllUsers""][value=""true""]').click();
                };

                var extendTrialsHandler = function(response) {
                    if (response.success == false) {
                        $('#extendTrialsResult').html('<span style=""color: red;"">Error: ' + response.message + '</span>');

                        return;
                    }


                    if(!response.message) {
                         $('#extendTrialsResult').html('<span style=""color: green;"">Success</span>');
                    } else {
                         $('#extendTrialsResult').html('<span style=""color: green;"">Success: ' + response.message + '</span>');
                    }

                    
                    $('#extendUsersTrialDate').val('');
                    $('#extendUsersEmails').val('');
                    $('input[name=""extendAllUsers""][value=""true""]').click();
                };

                 $('input[name=""extendAllUsers""]').change(function() {
                     if (this.value === ""true"") {
                         $('#extendUsersEmails').prop(""disabled"", true);
                     } else {
                         $('#extendUsersEmails').prop(""disabled"", false);
                     }
                 });

                $('#createNewInstance').click(function () {
                    clearFields();

                    var newDomain = $('#createInstanceDomain').val().trim();
                    var newEmail = $('#createInstanceEmail').val().trim();
                    var newPassword = $('#createInstancePassword').val().trim();

                    if (newDomain.length == 0 || newEmail.length == 0 || newPassword.length == 0) {
                        window.alert('Please make sure you have entered a domain prefix, an email and a password');
                        return false;
                    }

                    currentDomainId = '';

                    $('#subinstanceIdSpan').html('<span style=""color: blue;"">PROCESSING.........</span>');

                    $.post(
                        '/_support/createinstance',
                        {
                            domainPrefix: newDomain,
                            email: newEmail,
                            password: newPassword
                        },
                        domainInfoReturnHandler,
                        'json');
                });

                $('#getInstanceInfo').click(function () {
                    clearFields();

                    var domainToGet = $('#instanceDomain').val();

                    currentDomainId = '';

                    $('#subinstanceIdSpan').html('<span style=""color: blue;"">PROCESSING.........</span>');

                    $.post(
                        '/_support/getinstanceinfo',
                        {
                            domainPrefix: domainToGet
                        },
                        domainInfoReturnHandler,
                        'json');
                });

                $('#submitNewDomainName').click(function() {
                    postInstanceChange({ domainPrefix: $('#newDomainName').val() });
                });

                function postInstanceChange(data) {
                    clearFields();

                    $('#subinstanceIdSpan').html('<span style=""color: blue;"">PROCESSING.........</span>');

                    data.instanceId = currentDomainId;

                    $.post(
                        '/_support/changeinstance',
                        data,
                        domainInfoReturnHandler,
                        'json');
                }

                $('#submitLicenseCheck').click(function() {
                    clearFields();

                    $('#subinstanceIdSpan').html('<span style=""color: blue;"">PROCESSING.........</span>');

                    $.post(
                        '/_support/licenseupdate',
                        {
                            instanceId: currentDomainId
                        },
                        domainInfoReturnHandler,
                        'json');
                });

                $('#submitExtendUsersTrial').click(function() {
                    $.post('/_support/ExtendTrialForUsers', 
                        {
                            instanceId: currentDomainId,
                            utcDate: $(""#extendUsersTrialDate"").val(),
                            emails: $(""#extendUsersEmails"").val(),
                            allUsers: $('input[name=""extendAllUsers""]:checked').val()
                        },
                        extendTrialsHandler,
                        'json'
                    );
                });

                function clearFields() {
                    $('span').empty();
                    $('#newDomainName').val('');
                    $('#newTrialExpiry').val('');
                    $('#extendUsersTrialDate').val('');
                    $('#extendUsersEmails').val('');
                    $('input[name=""extendAllUsers""][value=""true""]').click();
                }

                $('#submitReleaseNotesDate').click(function () {
                    $.post(
                        '/_support/updateReleaseNotesDate',
                        { releaseNotesDate: $('#releaseNotesDate').val() },
                        function(res) {
                            $('#releaseNotesDate').val(res.message);
                        },
                        'json');
                });
            });
        })();
</script>

<div>
    <label for=""createInstanceDomain"">Enter the desired domain name PREFIX for the new instance (just the first part, i.e.: <b>myinstance</b> in myinstance.cloud.example): </label><br/>
    <input id=""createInstanceDomain"" type=""text"" name=""createInstanceDomain"" /><br />
    <label for=""createInstanceEmail"">Enter the desired email name for the system admin account: </label><br/>
    <input id=""createInstanceEmail"" type=""text"" name=""createInstanceEmail"" /><br/> 
    <label for=""createInstancePassword"">Password: </label><br/>
    <input id=""createInstancePassword"" type=""password"" name=""createInstancePassword"" /> <br/>
    <input id=""createNewInstance"" type=""button"" value=""Create new instance"" /><br /><br/>
    <b>OR</b><br />
    <label for=""instanceDomain"">Enter the domain prefix of a pre-existing instance: </label><input id=""instanceDomain"" type=""text"" name=""instanceDomain"" /><input id=""getInstanceInfo"" type=""button"" value=""Get Info"" />
    <hr />
    Instance ID: <span id=""subinstanceIdSpan""></span><br /><br />
    Domain prefix: <span id=""domainSpan""></span><br /><br />
    System admin account: <span id=""sysAdminSpan""></span><br /><br />
    Instance Type: all instances are treated as Subscribed
    Author Limit: <span id=""userLimitSpan""></span><br /><br />
    Created On (UTC): <span id=""createdOnSpan""></span><br /><br />
    Current number of author and admin users (excluding rp enterprise users): <span id=""numAuthorsSpan""></span><br /><br />
    <hr />
    <h2>Update instance configuration (must have already created or loaded an instance above):</h2>
    <label for=""newDomainName"">Enter the new instance domain prefix: </label><input id=""newDomainName"" type=""text"" name=""newDomainName"" /> <input id=""submitNewDomainName"" type=""button"" value=""Update Instance Prefix"" /><br /><br/>
    <hr />
    <label for=""extendUsersTrialDate"">Extend trial for users (will reset trial countdown timer): </label>
    <input id=""extendUsersTrialDate"" type=""text"" name=""extendUsersTrialDate"" placeholder=""mm/dd/yyyy"" />
    <div><label><input value=""true"" type=""radio"" name=""extendAllUsers"" checked/> All</label></div>
    <div><label><input value=""false"" type=""radio"" name=""extendAllUsers"" /> Individual Emails</label></div>
    <br/>
    <textarea id=""extendUsersEmails"" name=""extendUsersEmails"" placeholder=""email1@domain.com, email2@domain.com"" rows=""10"" cols=""50"" disabled></textarea>
    <div>(for multiple separate with comma)</div>
    <input id=""submitExtendUsersTrial"" type=""button"" value=""Update Trial Date"" />
    <div id=""extendTrialsResult""></div>
    <br />
    <br />
    <hr />
    Update subinstance license info: <input id=""submitLicenseCheck"" type=""button"" value=""Retrieve license info from Portal and update subinstance"" />
    <br />
    <br />
    <br />
    <label>Release Notes Date: </label><input id=""releaseNotesDate"" type=""text"" name=""releaseNotesDate""");
            // Starts the value attribute of the releaseNotesDate input. The last argument, 1, says
            // one value part follows. The writer uses that count to decide how to handle a null
            // value.
            BeginWriteAttribute("value", " value=\"", 10157, "\"", 10190, 1);
            // Writes ViewBag.RealeseNotesDate as the attribute value. The false flag marks it as
            // non-literal, so it is HTML-encoded when written. It is the only value part, so a
            // null value drops the whole value attribute and the input renders empty. On the
            // client, the update button posts the field's text and then writes res.message back
            // into the field, whatever the response holds.
            WriteAttributeValue("", 10165, ViewBag.RealeseNotesDate, 10165, 25, false);
            // Closes the attribute and writes the closing quote. If the value was null, no
            // attribute is written at all.
            EndWriteAttribute();
            // Rest of the tag after the attribute. It includes the submitReleaseNotesDate button
            // that the script binds to, and the closing tag of the outer div opened in the large
            // literal above.
            WriteLiteral(" /> <input id=\"submitReleaseNotesDate\" type=\"button\" value=\"Update Release Notes Date\" /><br/><br/>   \r\n</div>");
        }
        #pragma warning restore 1998
    }
}
