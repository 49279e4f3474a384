/*
 * Describes a Connect app descriptor and its modules as plain classes that Newtonsoft.Json
 * converts to and from JSON. Lowercase property names serve directly as the JSON names.
 * JsonProperty is added where a name differs or where null handling matters. ConnectDescriptorBase
 * is the root, and Modules, Condition and Value nest beneath it to form the module tree.
 * QuaratiaJiraAppSettings stands apart: JiraService builds it to store the enabled flag and
 * project list, and gets it back when reading settings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Quaratia.Atlassian.Connect.Models
{
    /// <summary>
    /// JiraService.SetAppSettings fills this from its arguments as given, including a null project
    /// list.
    /// </summary>
    public class QuaratiaJiraAppSettings {
        public bool enabled { get; set; }
        public List<string> enabledProjects { get; set; }
    }

    /// <summary>
    /// Under default serializer settings, properties without attributes are written even when null,
    /// so any unset section appears as null in the JSON.
    /// </summary>
    public class ConnectDescriptorBase
    {
        public string key { get; set; }

        public string name { get; set; }

        public string description { get; set; }

        public Vendor vendor { get; set; }

        public string baseUrl { get; set; }

        public Links links { get; set; }

        public Authentication authentication { get; set; }

        public Lifecycle lifecycle { get; set; }

        public string[] scopes { get; set; }

        public Modules modules { get; set; }

        public ApiMigrations apiMigrations { get; set; }
    }

    public class Vendor
    {
        public string name { get; set; }

        public string url { get; set; }

    }

    public class Links
    {
        public string self { get; set; }

        public string homepage { get; set; }

        public string documentation { get; set; }

    }

    public class Authentication
    {
        public string type { get; set; }

    }

    public class Lifecycle
    {
        public string installed { get; set; }

        public string uninstalled { get; set; }

        public string enabled { get; set; }

        public string disabled { get; set; }
    }

    /// <summary>
    /// Every module property pairs DisallowNull with NullValueHandling.Ignore. An unset one is left
    /// out of written JSON. When reading, a missing property is accepted but an explicit null
    /// throws.
    /// </summary>
    public class Modules
    {
        [JsonProperty("webPanels", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public WebPanels[] webPanels { get; set; }

        [JsonProperty("jiraIssueContents", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public JiraIssueContent[] jiraIssueContents { get; set; }

        [JsonProperty("configurePage", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public ConfigurePage configurePage { get; set; }

        /// <summary>
        /// Unlike the other module lists this is an IEnumerable, so any sequence can be assigned;
        /// reading JSON creates a list for it.
        /// </summary>
        [JsonProperty("dialogs", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<Dialog> dialogs { get; set; }

        [JsonProperty("dynamicContentMacros", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DynamicContentMacros[] dynamicContentMacros { get; set; }
    }

    public class Dialog
    {
        [JsonProperty("options", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DialogOptions options { get; set; }

        /// <summary>
        /// Required.Always makes the JSON property mandatory and non-null in both directions, so
        /// serializing with url null throws. The DataAnnotations Required still lets an empty
        /// string pass when the model is validated.
        /// </summary>
        [JsonProperty("url", Required = Required.Always), Required(AllowEmptyStrings = true)]
        public string url { get; set; }

        /// <summary>
        /// The pattern allows only ASCII letters, digits and hyphens: "my-dialog" passes, while
        /// "my_dialog" fails.
        /// </summary>
        [JsonProperty("key", Required = Required.Always), Required(AllowEmptyStrings = true), RegularExpression("^[a-zA-Z0-9-]+$")]
        public string key { get; set; }

        /// <summary>
        /// Has no attribute, so it is always written, as false when unset.
        /// </summary>
        public bool cacheable { get; set; }
    }

    public class DialogOptions
    {
        /// <summary>
        /// StringEnumConverter writes the enum member's name instead of its number. Being a value
        /// type, size is never null, so Ignore never drops it.
        /// </summary>
        [JsonProperty("size", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DialogOptionsSize size { get; set; }

        /// <summary>
        /// A bool is never null, so NullValueHandling.Ignore has no effect here and chrome is
        /// written as false when not set.
        /// </summary>
        [JsonProperty("chrome", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool chrome { get; set; }

        [JsonProperty("width", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string width { get; set; }

        [JsonProperty("header", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public I18nProperty header { get; set; }

        [JsonProperty("height", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string height { get; set; }
    }

    /// <summary>
    /// Text with an optional i18n key. Value must always be present, while I18n is left out when
    /// null.
    /// </summary>
    public class I18nProperty
    {
        [JsonProperty("value", Required = Required.Always), Required(AllowEmptyStrings = true)]
        public string Value { get; set; }

        [JsonProperty("i18n", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string I18n { get; set; }
    }

    public class ConfigurePage
    {
        public string url { get; set; }

        /// <summary>
        /// Display text is wrapped in a Value object, so it serializes as {"value": ...} rather
        /// than as a bare string.
        /// </summary>
        public Value name { get; set; }

        public string key { get; set; }

        public bool cacheable { get; set; }
    }

    public class JiraIssueContent
    {
        public Icon icon { get; set; }

        public Target target { get; set; }

        public Tooltip tooltip { get; set; }

        public Value name { get; set; }

        public string key { get; set; }

        public bool cacheable { get; set; }

        public Condition[] conditions { get; set; }
    }

    public class WebPanels
    {
        public string key { get; set; }

        public string location { get; set; }

        public Value name { get; set; }

        public Condition[] conditions { get; set; }

        public bool cacheable { get; set; }

        public Layout layout { get; set; }

        public int weight { get; set; }

        public string url { get; set; }
    }

    /// <summary>
    /// Only width and height are dropped when null; the other unset references are written as null.
    /// </summary>
    public class DynamicContentMacros
    {
        public string key { get; set; }

        public Value name { get; set; }

        public string url { get; set; }

        [JsonProperty("width", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string width { get; set; }

        [JsonProperty("height", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string height { get; set; }

        public Value description { get; set; }

        public string bodyType { get; set; }

        public bool cacheable { get; set; }

        public bool featured { get; set; }

        public Icon icon { get; set; }

        public string outputType { get; set; }

        public MacroEditor editor { get; set; }

        public Autoconvert autoconvert { get; set; }

        public MacroInputParameter[] parameters { get; set; }
    }

    public class MacroEditor
    {
        public string url { get; set; }

        public Value editTitle { get; set; }

        public Value insertTitle { get; set; }

        public string width { get; set; }

        public bool cacheable { get; set; }
    }

    public class MacroInputParameter
    {
        public string identifier { get; set; }

        public Value name { get; set; }

        public Value description { get; set; }

        public string type { get; set; }

        public bool required { get; set; }
    }

    public class Autoconvert
    {
        public string urlParameter { get; set; }

        public Matcher[] matchers { get; set; }
    }

    public class Matcher
    {
        public string pattern { get; set; }
    }

    public class Layout
    {
        public string width { get; set; }

        public string height { get; set; }
    }

    public class Icon
    {
        public int width { get; set; }

        public int height { get; set; }

        public string url { get; set; }
    }

    public class Target
    {
        public string type { get; set; }

        public string url { get; set; }
    }

    public class Tooltip
    {
        public string value { get; set; }
    }

    public class Value
    {
        public string value { get; set; }
    }

    /// <summary>
    /// The JSON names contain hyphens, which C# identifiers cannot, so JsonProperty maps them. As
    /// plain bools, all three are always written, as false when unset.
    /// </summary>
    public class ApiMigrations
    {
        public bool gdpr { get; set; }

        [JsonProperty("context-qsh", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool contextQsh { get; set; }

        [JsonProperty("signed-install", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool signedInstall { get; set; }
    }

    public class Params
    {
        [JsonProperty("entity", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string entity { get; set; }

        [JsonProperty("propertyKey", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string propertyKey { get; set; }

        [JsonProperty("value", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string value { get; set; }

        [JsonProperty("objectName", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string objectName { get; set; }

        [JsonProperty("contextParameter", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string contextParameter { get; set; }
    }

    /// <summary>
    /// Condition is recursive: or holds nested conditions, and each of them may carry its own or
    /// list.
    /// </summary>
    public class Condition
    {
        [JsonProperty("condition", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string condition { get; set; }

        /// <summary>
        /// The @ escapes the C# keyword params so the property can keep its JSON name.
        /// </summary>
        [JsonProperty("params", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public Params @params { get; set; }

        /// <summary>
        /// Nullable so that an unset invert is left out entirely rather than written as false.
        /// </summary>
        [JsonProperty("invert", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool? invert { get; set; }

        [JsonProperty("or", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public Condition[] or { get; set; }
    }


}
