/*
 * Turns the generator's command line into typed values. Each argument is split at its first colon,
 * and a known prefix fills its property. Any other argument without '=' becomes the target, which
 * is then read as the shortcut or as the mapping Guid.
 */
using System;

namespace ValdeRo.Generator
{
    /// <summary>
    /// The arguments the generator is started with. The web server (through GeneratorProcessUtil)
    /// passes "&lt;shortcut mapping id&gt;" or "customlogin:&lt;id&gt;", then "basicLinks:",
    /// "revNum:", "forceFullRegen:", "singlePage:" and settings as "Name=value"; a parallel
    /// generation's child process gets "&lt;shortcut&gt; singleproc:&lt;name&gt;
    /// parentproc:&lt;pid&gt;" and "revNum:". Settings are read through the configuration, not here.
    /// </summary>
    public class GeneratorArguments
    {
        public Guid ShortcutMappingId { get; private set; }
        public bool CustomLogin { get; private set; }
        public string Shortcut { get; private set; }
        public bool BasicLinks { get; private set; }
        /// <summary>
        /// -1 means no revision was passed; callers treat only 0 or more as a team project
        /// revision.
        /// </summary>
        public int RevNum { get; private set; } = -1;
        public bool ForceFullRegen { get; private set; }
        public Guid? SinglePageId { get; private set; }
        public string SingleProcName { get; private set; }
        public int ParentProcId { get; private set; }

        /// <summary>
        /// Only a "singleproc:" argument makes this true, which changes how the target is read and
        /// which path Main takes.
        /// </summary>
        public bool IsSinglePageProcess => SingleProcName != null;

        public static GeneratorArguments Parse(string[] args)
        {
            var result = new GeneratorArguments();
            string target = null;
            foreach (var arg in args)
            {
                var separator = arg.IndexOf(':');
                // With no colon, IndexOf gives -1, so the value is the whole argument, the switch
                // key is null and default handles it.
                var value = arg.Substring(separator + 1);
                switch (separator < 0 ? null : arg.Substring(0, separator))
                {
                    case "customlogin":
                        target = value;
                        result.CustomLogin = true;
                        break;
                    case "basicLinks":
                        // Malformed values make bool.Parse, int.Parse or Guid.Parse throw, and
                        // nothing here catches it.
                        result.BasicLinks = bool.Parse(value);
                        break;
                    case "revNum":
                        result.RevNum = int.Parse(value);
                        break;
                    case "forceFullRegen":
                        result.ForceFullRegen = bool.Parse(value);
                        break;
                    case "singlePage":
                        result.SinglePageId = Guid.Parse(value);
                        break;
                    case "singleproc":
                        result.SingleProcName = value;
                        break;
                    case "parentproc":
                        result.ParentProcId = int.Parse(value);
                        break;
                    // Unknown prefixes land here too, so "foo:x" becomes the target; "Name=value"
                    // settings are skipped, and a later bare argument replaces an earlier target.
                    default:
                        if (!arg.Contains('='))
                            target = arg;
                        break;
                }
            }

            if (target == null)
                throw new ArgumentException("Neither a shortcut mapping id nor a shortcut was given.");

            // In a child process the target stays the shortcut text; otherwise it must be a Guid,
            // or Guid.Parse throws.
            if (result.IsSinglePageProcess)
                result.Shortcut = target;
            else
                result.ShortcutMappingId = Guid.Parse(target);
            return result;
        }
    }
}
