/*
 * Helpers for a Reinforced.Typings TypeScript export setup. AddExportsFromNamespace takes the
 * public types of a marker type's assembly whose namespace equals the marker's, splits enums from
 * the rest, and exports enums as enums and all others as interfaces with the optional settings.
 * Apply and Substitute support fluent setup and bulk type substitutions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Reinforced.Typings.Ast.TypeNames;
using Reinforced.Typings.Fluent;

namespace ValdeRo.Shared
{
    internal static class ConfigurationBuilderExtensions
    {
        public static void AddExportsFromNamespace<T>(this ConfigurationBuilder builder,
                                                      Action<EnumExportBuilder> enumConfig = null,
                                                      Action<InterfaceExportBuilder> interfaceConfig = null)
            => AddExportsFromNamespace(builder, typeof(T), enumConfig, interfaceConfig);

        public static void AddExportsFromNamespace(this ConfigurationBuilder builder, Type markerType,
                                                   Action<EnumExportBuilder> enumConfig = null,
                                                   Action<InterfaceExportBuilder> interfaceConfig = null)
        {
            string containingNamespace = markerType.Namespace;

            // Exact namespace equality excludes sub-namespaces, while public nested types report
            // their outer type's namespace and are included, so a nested enum lands in the enum
            // group.
            ILookup<bool, Type> l = markerType.GetTypeInfo().Assembly.GetExportedTypes()
                                              .Where(type => type.Namespace == containingNamespace)
                                              .ToLookup(c => c.GetTypeInfo().IsEnum);

            // Indexing an ILookup with an absent key yields an empty sequence, so a namespace with
            // no enums or no other types still works.
            IEnumerable<Type> enums = l[true];
            IEnumerable<Type> types = l[false];

            builder.ExportAsEnums(enums, enumConfig);
            builder.ExportAsInterfaces(types, interfaceConfig);
        }

        public static T Apply<T>(this T config, Action<T> toApply)
        {
            // Returns the same instance after the action runs, so configuration calls can be
            // chained.
            toApply(config);
            return config;
        }

        public static void Substitute(this ConfigurationBuilder builder,
                                      Dictionary<Type, RtTypeName> substituteMap)
        {
            // One call to the builder's single-type Substitute per entry.
            foreach (KeyValuePair<Type, RtTypeName> kvp in substituteMap)
                builder.Substitute(kvp.Key, kvp.Value);
        }
    }
}
