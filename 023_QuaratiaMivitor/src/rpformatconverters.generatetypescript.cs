/*
 * Configures Reinforced.Typings to emit TypeScript declarations for the graphics model. Every
 * exported type in Point's namespace becomes a const enum or an I-prefixed interface inside
 * modules, with camel-cased members, two-space indentation and nullable properties emitted as
 * optional. Selected .NET nullable properties are then marked nullable one by one.
 */
using Reinforced.Typings.Fluent;
using System.Reflection;
using Quaratia.Linq;
using Quaratia.Mivitor.Graphics;
using Newtonsoft.Json;

namespace Quaratia.Mivitor
{
    public class TypescriptGenerationConfiguration
    {
        public static void Configure(ConfigurationBuilder builder)
        {
            builder.Global(global =>
            {
                global.CamelCaseForMethods().CamelCaseForProperties();
                global.TabSymbol("  ");
                global.UseModules();
                global.AutoOptionalProperties();
            });

            // Get all types from Quaratia.Mivitor.Graphics namespace
            var mivitorNamespace = typeof(Point).Namespace; 
            // The namespace comparison is exact, so types in nested namespaces of the same
            // assembly are not exported.
            var mivitorTypes = typeof(Point).Assembly.GetExportedTypes().Where(type => type.Namespace == mivitorNamespace).ToList();
            var enums = mivitorTypes.Where(c => c.IsEnum);
            var clases = mivitorTypes.Where(c => !c.IsEnum);

            // Const enums are inlined by the TypeScript compiler, so they leave no runtime object.
            builder.ExportAsEnums(enums, config => config.DontIncludeToNamespace().Const());
            builder.ExportAsInterfaces(clases, config =>
               config.WithPublicProperties().WithPublicMethods().WithPublicFields().AutoI().DontIncludeToNamespace());

            // Force nullable implemented in .NET
            builder.ExportAsInterface<Layer>().WithProperty(property => property.Clip).ForceNullable();
            builder.ExportAsInterface<Layer>().WithProperty(property => property.IsMask).ForceNullable();
            builder.ExportAsInterface<Layer>().WithProperty(property => property.MaskedScene).ForceNullable();

            builder.ExportAsInterface<Shape>().WithProperty(property => property.Text).ForceNullable();
            builder.ExportAsInterface<Shape>().WithProperty(property => property.Meta).ForceNullable();
            builder.ExportAsInterface<Shape>().WithProperty(property => property.IsMask).ForceNullable();
            builder.ExportAsInterface<Shape>().WithProperty(property => property.MaskedScene).ForceNullable();

            builder.ExportAsInterface<Paragraph>().WithProperty(property => property.TextListInfo).ForceNullable();

            builder.ExportAsInterface<Artboard>().WithProperty(property => property.BackgroundShape).ForceNullable();
        }
    }
}
