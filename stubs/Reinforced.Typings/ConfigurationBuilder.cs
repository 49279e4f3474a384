// Stand-in for Reinforced.Typings (not served): the fluent configuration that 017 and 023 call. The
// package's generator, which would read this configuration, is not part of this repository, so the
// calls only run the callers' configuration lambdas and chain; a property selector must name a member.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Reinforced.Typings.Ast.TypeNames;

namespace Reinforced.Typings.Fluent
{
    public class ConfigurationBuilder
    {
        public void Global(Action<GlobalConfigurationBuilder> configuration)
        {
            configuration(new GlobalConfigurationBuilder());
        }

        public void ExportAsEnums(IEnumerable<Type> types, Action<EnumExportBuilder> configuration = null)
        {
            // Each type gets a fresh builder that is dropped after the lambda runs, so no setting
            // survives; the library keeps a builder for each type for its generator to read.
            foreach (Type type in types)
                configuration?.Invoke(new EnumExportBuilder());
        }

        public void ExportAsInterfaces(IEnumerable<Type> types, Action<InterfaceExportBuilder> configuration = null)
        {
            foreach (Type type in types)
                configuration?.Invoke(new InterfaceExportBuilder());
        }

        public InterfaceExportBuilder<T> ExportAsInterface<T>()
        {
            return new InterfaceExportBuilder<T>();
        }

        /// <summary>
        /// The body is empty here; the library records the substitution for the generated code.
        /// </summary>
        public void Substitute(Type substitute, RtTypeName substitution)
        {
        }
    }

    public class GlobalConfigurationBuilder
    {
        /// <summary>
        /// Returns this without storing the option, unlike the library, which keeps it as a global
        /// setting.
        /// </summary>
        public GlobalConfigurationBuilder CamelCaseForMethods(bool cameCase = true) => this;

        public GlobalConfigurationBuilder CamelCaseForProperties(bool cameCase = true) => this;

        public GlobalConfigurationBuilder TabSymbol(string symbol) => this;

        public GlobalConfigurationBuilder UseModules(bool useModules = true, bool discardNamespaces = true) => this;

        public GlobalConfigurationBuilder AutoOptionalProperties(bool autoOptional = true) => this;
    }

    public class EnumExportBuilder
    {
        public EnumExportBuilder DontIncludeToNamespace(bool dontInclude = true) => this;

        public EnumExportBuilder Const(bool isConst = true) => this;
    }

    public class InterfaceExportBuilder
    {
        public InterfaceExportBuilder WithPublicProperties() => this;

        public InterfaceExportBuilder WithPublicMethods() => this;

        public InterfaceExportBuilder WithPublicFields() => this;

        public InterfaceExportBuilder AutoI(bool auto = true) => this;

        public InterfaceExportBuilder DontIncludeToNamespace(bool dontInclude = true) => this;
    }

    public class InterfaceExportBuilder<T> : InterfaceExportBuilder
    {
        public PropertyExportBuilder WithProperty<TData>(Expression<Func<T, TData>> property)
        {
            if (!(property.Body is MemberExpression))
                throw new ArgumentException("Expression must select a property", nameof(property));
            return new PropertyExportBuilder();
        }
    }

    public class PropertyExportBuilder
    {
        public PropertyExportBuilder ForceNullable(bool? force = true) => this;
    }
}
