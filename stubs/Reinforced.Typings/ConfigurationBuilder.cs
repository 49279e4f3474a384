// Stand-in for Reinforced.Typings (not served): the fluent configuration that 017 and 023 call. It
// records what it is told (global settings, which types export as enums or interfaces, with which
// members and options, and type substitutions); nothing in this repository asks it to generate code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Reinforced.Typings.Ast.TypeNames;

namespace Reinforced.Typings.Fluent
{
    public class ConfigurationBuilder
    {
        public GlobalConfigurationBuilder GlobalConfiguration { get; } = new GlobalConfigurationBuilder();
        public Dictionary<Type, TypeExportConfiguration> Exports { get; } = new Dictionary<Type, TypeExportConfiguration>();
        public Dictionary<Type, RtTypeName> Substitutions { get; } = new Dictionary<Type, RtTypeName>();

        public void Global(Action<GlobalConfigurationBuilder> configuration)
        {
            configuration(GlobalConfiguration);
        }

        public void ExportAsEnums(IEnumerable<Type> types, Action<EnumExportBuilder> configuration = null)
        {
            foreach (Type type in types)
                configuration?.Invoke(new EnumExportBuilder(Export(type, true)));
        }

        public void ExportAsInterfaces(IEnumerable<Type> types, Action<InterfaceExportBuilder> configuration = null)
        {
            foreach (Type type in types)
                configuration?.Invoke(new InterfaceExportBuilder(Export(type, false)));
        }

        public InterfaceExportBuilder<T> ExportAsInterface<T>()
        {
            return new InterfaceExportBuilder<T>(Export(typeof(T), false));
        }

        public void Substitute(Type substitute, RtTypeName substitution)
        {
            Substitutions[substitute] = substitution;
        }

        private TypeExportConfiguration Export(Type type, bool asEnum)
        {
            if (!Exports.TryGetValue(type, out TypeExportConfiguration export))
                Exports[type] = export = new TypeExportConfiguration(type, asEnum);
            return export;
        }
    }

    public class TypeExportConfiguration
    {
        public TypeExportConfiguration(Type type, bool asEnum)
        {
            Type = type;
            AsEnum = asEnum;
        }

        public Type Type { get; }
        public bool AsEnum { get; }
        public bool IncludeToNamespace { get; set; } = true;
        public bool Const { get; set; }
        public bool AutoI { get; set; }
        public Dictionary<MemberInfo, MemberExportConfiguration> Members { get; } = new Dictionary<MemberInfo, MemberExportConfiguration>();

        public MemberExportConfiguration Member(MemberInfo member)
        {
            if (!Members.TryGetValue(member, out MemberExportConfiguration config))
                Members[member] = config = new MemberExportConfiguration(member);
            return config;
        }
    }

    public class MemberExportConfiguration
    {
        public MemberExportConfiguration(MemberInfo member)
        {
            Member = member;
        }

        public MemberInfo Member { get; }
        public bool? ForceNullable { get; set; }
    }

    public class GlobalConfigurationBuilder
    {
        public bool CamelCaseMethods { get; private set; }
        public bool CamelCaseProperties { get; private set; }
        public string Tab { get; private set; } = "\t";
        public bool Modules { get; private set; }
        public bool DiscardNamespacesWhenUsingModules { get; private set; }
        public bool AutoOptional { get; private set; }

        public GlobalConfigurationBuilder CamelCaseForMethods(bool cameCase = true)
        {
            CamelCaseMethods = cameCase;
            return this;
        }

        public GlobalConfigurationBuilder CamelCaseForProperties(bool cameCase = true)
        {
            CamelCaseProperties = cameCase;
            return this;
        }

        public GlobalConfigurationBuilder TabSymbol(string symbol)
        {
            Tab = symbol;
            return this;
        }

        public GlobalConfigurationBuilder UseModules(bool useModules = true, bool discardNamespaces = true)
        {
            Modules = useModules;
            DiscardNamespacesWhenUsingModules = discardNamespaces;
            return this;
        }

        public GlobalConfigurationBuilder AutoOptionalProperties(bool autoOptional = true)
        {
            AutoOptional = autoOptional;
            return this;
        }
    }

    public class EnumExportBuilder
    {
        public EnumExportBuilder(TypeExportConfiguration export)
        {
            Export = export;
        }

        public TypeExportConfiguration Export { get; }

        public EnumExportBuilder DontIncludeToNamespace(bool dontInclude = true)
        {
            Export.IncludeToNamespace = !dontInclude;
            return this;
        }

        public EnumExportBuilder Const(bool isConst = true)
        {
            Export.Const = isConst;
            return this;
        }
    }

    public class InterfaceExportBuilder
    {
        private const BindingFlags PUBLIC_INSTANCE = BindingFlags.Public | BindingFlags.Instance;

        public InterfaceExportBuilder(TypeExportConfiguration export)
        {
            Export = export;
        }

        public TypeExportConfiguration Export { get; }

        public InterfaceExportBuilder WithPublicProperties()
        {
            return With(Export.Type.GetProperties(PUBLIC_INSTANCE));
        }

        public InterfaceExportBuilder WithPublicMethods()
        {
            // Property accessors and object's own methods are not members of their own.
            return With(Export.Type.GetMethods(PUBLIC_INSTANCE).Where(m => !m.IsSpecialName && m.DeclaringType != typeof(object)));
        }

        public InterfaceExportBuilder WithPublicFields()
        {
            return With(Export.Type.GetFields(PUBLIC_INSTANCE));
        }

        public InterfaceExportBuilder AutoI(bool auto = true)
        {
            Export.AutoI = auto;
            return this;
        }

        public InterfaceExportBuilder DontIncludeToNamespace(bool dontInclude = true)
        {
            Export.IncludeToNamespace = !dontInclude;
            return this;
        }

        private InterfaceExportBuilder With(IEnumerable<MemberInfo> members)
        {
            foreach (MemberInfo member in members)
                Export.Member(member);
            return this;
        }
    }

    public class InterfaceExportBuilder<T> : InterfaceExportBuilder
    {
        public InterfaceExportBuilder(TypeExportConfiguration export) : base(export)
        {
        }

        public PropertyExportBuilder WithProperty<TData>(Expression<Func<T, TData>> property)
        {
            if (!(property.Body is MemberExpression member))
                throw new ArgumentException("Expression must select a property", nameof(property));
            return new PropertyExportBuilder(Export.Member(member.Member));
        }
    }

    public class PropertyExportBuilder
    {
        public PropertyExportBuilder(MemberExportConfiguration member)
        {
            Member = member;
        }

        public MemberExportConfiguration Member { get; }

        public PropertyExportBuilder ForceNullable(bool? force = true)
        {
            Member.ForceNullable = force;
            return this;
        }
    }
}
