// The assembly attribute is what MVC reads to find a compiled view by its path.
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Support_MigrateFs), @"mvc.1.0.view", @"/Views/Support/MigrateFs.cshtml")]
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
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Claims;
    using System.Security.Cryptography;
    using System.Text.Encodings.Web;
    using System.Web;

    /// <summary>
    /// Renders a plain form that posts a filesystem id and a target sub-instance id to "migratefs".
    /// The form runs through the form tag helpers, so their extra hidden content is added inside
    /// it.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Support/MigrateFs.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Support_MigrateFs : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        /// <summary>
        /// Injected by the view activator before ExecuteAsync, like the other RazorInject
        /// properties here.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
        #pragma warning disable 1998
        /// <summary>
        /// Writes the title section, then runs the form element through its tag helpers and writes
        /// the result. Begin and End must stay paired around that element so that output goes back
        /// to the page writer.
        /// </summary>
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // Title text for the layout's TitleContent section. The layout must render or ignore
            // it.
            DefineSection("TitleContent", async() => {
                WriteLiteral("\r\n    Migrate Workspace (Filesystem)\r\n");
            }
            );
            WriteLiteral("\r\n");
            // Opens a tag-helper scope for a form element with start and end tags. The string is
            // an opaque unique key for this element. The lambda supplies the child markup and runs
            // only when the content is asked for.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "4b9953e21b07e79be10e28a35e9be9cdfe1df22785db742492c5caccc80f45a35055", async() => {
                // Field names filesystemId and subInstanceId are the keys the posted form sends.
                // No client-side checks are made before submit.
                WriteLiteral("\r\n    <label for=\"filesystemId\">Id of FS to move: </label><br />\r\n    <input id=\"filesystemId\" type=\"text\" name=\"filesystemId\" /><br />\r\n    <label for=\"subInstanceId\">Id of SubInst to move to: </label><br />\r\n    <input id=\"subInstanceId\" type=\"text\" name=\"subInstanceId\" /><br />\r\n    <input type=\"submit\" value=\"Migrate\" /><br />\r\n");
            }
            );
            // FormTagHelper is created per render. With method post and no antiforgery setting, it
            // adds an antiforgery token to the form.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            // Writes any content that helpers inside the form queue for its end.
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // action goes through as a plain attribute, unchanged. The browser resolves
            // "migratefs" against the current page path.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Method is bound on the helper, and the attribute is also recorded so that
            // method="post" stays in the output.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, the child lambda is run here to fill it.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Pops the scope opened at Begin, so later writes go to the page writer again.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n<br/><br/>");
        }
        #pragma warning restore 1998
        #nullable restore
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Runs each helper added to the execution context, in order.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #nullable disable
        /// <summary>
        /// Created lazily on first use. The scope manager needs the page's writing-scope methods,
        /// which are bound to this instance.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        /// <summary>
        /// Static and read-only, so every render of this page shares the same attribute objects.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("action", new global::Microsoft.AspNetCore.Html.HtmlString("migratefs"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
