// Stands in for the index management part of the OpenSearch.Client package, which is not served
// here: index templates, index creation with settings and mappings, and mapping updates, written
// as the OpenSearch JSON. AutoMap builds the field mapping of a document type from its properties
// and the mapping attributes they carry.
using System.Collections;
using System.Reflection;

namespace OpenSearch.Client
{
    public class IndexSettingsDescriptor : Descriptor
    {
        private IndexSettingsDescriptor Set(string key, object value)
        {
            Body[key] = value;
            return this;
        }

        public IndexSettingsDescriptor NumberOfShards(int? count) => Set("number_of_shards", count);

        public IndexSettingsDescriptor NumberOfReplicas(int? count) => Set("number_of_replicas", count);

        public IndexSettingsDescriptor NumberOfRoutingShards(int? count) => Set("number_of_routing_shards", count);

        public IndexSettingsDescriptor RefreshInterval(Time interval) => Set("refresh_interval", interval?.ToString());

        public IndexSettingsDescriptor Analysis(Func<AnalysisDescriptor, AnalysisDescriptor> analysis) => Set("analysis", analysis(new AnalysisDescriptor()));
    }

    public class AnalysisDescriptor : Descriptor
    {
        public AnalysisDescriptor Tokenizers(Func<TokenizersDescriptor, TokenizersDescriptor> tokenizers)
        {
            Body["tokenizer"] = tokenizers(new TokenizersDescriptor());
            return this;
        }

        public AnalysisDescriptor Analyzers(Func<AnalyzersDescriptor, AnalyzersDescriptor> analyzers)
        {
            Body["analyzer"] = analyzers(new AnalyzersDescriptor());
            return this;
        }
    }

    public class TokenizersDescriptor : Descriptor
    {
        public TokenizersDescriptor PathHierarchy(string name, Func<PathHierarchyTokenizerDescriptor, PathHierarchyTokenizerDescriptor> tokenizer)
        {
            Body[name] = tokenizer(new PathHierarchyTokenizerDescriptor());
            return this;
        }
    }

    public class PathHierarchyTokenizerDescriptor : Descriptor
    {
        public PathHierarchyTokenizerDescriptor()
        {
            Body["type"] = "path_hierarchy";
        }

        public PathHierarchyTokenizerDescriptor Delimiter(char delimiter)
        {
            Body["delimiter"] = delimiter.ToString();
            return this;
        }
    }

    public class AnalyzersDescriptor : Descriptor
    {
        public AnalyzersDescriptor Custom(string name, Func<CustomAnalyzerDescriptor, CustomAnalyzerDescriptor> analyzer)
        {
            Body[name] = analyzer(new CustomAnalyzerDescriptor());
            return this;
        }
    }

    public class CustomAnalyzerDescriptor : Descriptor
    {
        public CustomAnalyzerDescriptor()
        {
            Body["type"] = "custom";
        }

        public CustomAnalyzerDescriptor Tokenizer(string tokenizer)
        {
            Body["tokenizer"] = tokenizer;
            return this;
        }
    }

    public interface IProperty
    {
    }

    public abstract class PropertyDescriptorBase<TSelf> : Descriptor, IProperty where TSelf : PropertyDescriptorBase<TSelf>
    {
        internal string PropertyName;

        protected PropertyDescriptorBase(string type)
        {
            Body["type"] = type;
        }

        public TSelf Name(string name)
        {
            PropertyName = name;
            return (TSelf)this;
        }

        protected TSelf Set(string key, object value)
        {
            Body[key] = value;
            return (TSelf)this;
        }
    }

    public class TextPropertyDescriptor<T> : PropertyDescriptorBase<TextPropertyDescriptor<T>>
    {
        public TextPropertyDescriptor() : base("text")
        {
        }

        public TextPropertyDescriptor<T> IndexOptions(IndexOptions options) => Set("index_options", options.ToString().ToLowerInvariant());

        public TextPropertyDescriptor<T> Analyzer(string analyzer) => Set("analyzer", analyzer);

        public TextPropertyDescriptor<T> Fields(Func<PropertiesDescriptor<T>, PropertiesDescriptor<T>> fields) => Set("fields", fields(new PropertiesDescriptor<T>()));
    }

    public class KeywordPropertyDescriptor<T> : PropertyDescriptorBase<KeywordPropertyDescriptor<T>>
    {
        public KeywordPropertyDescriptor() : base("keyword")
        {
        }

        public KeywordPropertyDescriptor<T> IgnoreAbove(int length) => Set("ignore_above", length);

        public KeywordPropertyDescriptor<T> Normalizer(string normalizer) => Set("normalizer", normalizer);
    }

    public class SearchAsYouTypePropertyDescriptor<T> : PropertyDescriptorBase<SearchAsYouTypePropertyDescriptor<T>>
    {
        public SearchAsYouTypePropertyDescriptor() : base("search_as_you_type")
        {
        }
    }

    public class PropertiesDescriptor<T> : Descriptor
    {
        private PropertiesDescriptor<T> Add<TProperty>(TProperty property) where TProperty : PropertyDescriptorBase<TProperty>
        {
            Body[property.PropertyName] = property;
            return this;
        }

        public PropertiesDescriptor<T> Text(Func<TextPropertyDescriptor<T>, TextPropertyDescriptor<T>> property) => Add(property(new TextPropertyDescriptor<T>()));

        public PropertiesDescriptor<T> Keyword(Func<KeywordPropertyDescriptor<T>, KeywordPropertyDescriptor<T>> property) => Add(property(new KeywordPropertyDescriptor<T>()));

        public PropertiesDescriptor<T> SearchAsYouType(Func<SearchAsYouTypePropertyDescriptor<T>, SearchAsYouTypePropertyDescriptor<T>> property) =>
            Add(property(new SearchAsYouTypePropertyDescriptor<T>()));
    }

    public class SingleMappingSelector<T>
    {
        public IProperty Text(Func<TextPropertyDescriptor<T>, TextPropertyDescriptor<T>> property) => property(new TextPropertyDescriptor<T>());

        public IProperty Keyword(Func<KeywordPropertyDescriptor<T>, KeywordPropertyDescriptor<T>> property) => property(new KeywordPropertyDescriptor<T>());
    }

    public class DynamicTemplateDescriptor<T> : Descriptor
    {
        public DynamicTemplateDescriptor<T> MatchMappingType(string type)
        {
            Body["match_mapping_type"] = type;
            return this;
        }

        public DynamicTemplateDescriptor<T> Match(string pattern)
        {
            Body["match"] = pattern;
            return this;
        }

        public DynamicTemplateDescriptor<T> Mapping(Func<SingleMappingSelector<T>, IProperty> mapping)
        {
            Body["mapping"] = mapping(new SingleMappingSelector<T>());
            return this;
        }
    }

    public class DynamicTemplateContainerDescriptor<T> : Descriptor
    {
        private readonly List<object> _Templates = new();

        internal override object Tree => _Templates;

        public DynamicTemplateContainerDescriptor<T> DynamicTemplate(string name, Func<DynamicTemplateDescriptor<T>, DynamicTemplateDescriptor<T>> template)
        {
            _Templates.Add(new Dictionary<string, object> { [name] = template(new DynamicTemplateDescriptor<T>()) });
            return this;
        }
    }

    public class TypeMappingDescriptor<T> : Descriptor
    {
        private readonly Dictionary<string, object> _Properties = new();

        internal override object Tree
        {
            get
            {
                var tree = new Dictionary<string, object>(Body);
                if (_Properties.Count > 0)
                {
                    tree["properties"] = _Properties;
                }
                return tree;
            }
        }

        public TypeMappingDescriptor<T> Dynamic(DynamicMapping dynamic)
        {
            Body["dynamic"] = "strict";
            return this;
        }

        public TypeMappingDescriptor<T> DynamicTemplates(Func<DynamicTemplateContainerDescriptor<T>, DynamicTemplateContainerDescriptor<T>> templates)
        {
            Body["dynamic_templates"] = templates(new DynamicTemplateContainerDescriptor<T>());
            return this;
        }

        /// <summary>Explicit properties replace automapped ones of the same name.</summary>
        public TypeMappingDescriptor<T> Properties(Func<PropertiesDescriptor<T>, PropertiesDescriptor<T>> properties)
        {
            foreach (var property in properties(new PropertiesDescriptor<T>()).Body)
            {
                _Properties[property.Key] = property.Value;
            }
            return this;
        }

        public TypeMappingDescriptor<T> AutoMap()
        {
            foreach (var property in AutoMapper.Map(typeof(T)))
            {
                _Properties[property.Key] = property.Value;
            }
            return this;
        }
    }

    /// <summary>Field mappings from a type's public properties and their mapping attributes.</summary>
    internal static class AutoMapper
    {
        public static Dictionary<string, object> Map(Type type, int depth = 0)
        {
            var properties = new Dictionary<string, object>();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetCustomAttribute<IgnoreAttribute>() != null || depth > 3)
                {
                    continue;
                }
                var keyword = property.GetCustomAttribute<KeywordAttribute>();
                var text = property.GetCustomAttribute<TextAttribute>();
                var nested = property.GetCustomAttribute<NestedAttribute>();
                // Names are the property name as declared, or the Name of a Text or Nested
                // attribute, and are never passed through the settings' field name inferrer; the
                // package's automapping does use that inferrer, which by default camel-cases, so a
                // property Title maps there as title but here as Title.
                var name = text?.Name ?? nested?.Name ?? property.Name;
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var elementType = propertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(propertyType)
                    ? propertyType.IsArray ? propertyType.GetElementType() : propertyType.GetGenericArguments().FirstOrDefault() ?? typeof(object)
                    : propertyType;
                elementType = Nullable.GetUnderlyingType(elementType) ?? elementType;

                Dictionary<string, object> mapping;
                if (keyword != null)
                {
                    mapping = new() { ["type"] = "keyword", ["index"] = keyword.Index ? null : false, ["normalizer"] = keyword.Normalizer };
                }
                else if (text != null)
                {
                    mapping = new() { ["type"] = "text", ["index_options"] = text.IndexOptions.ToString().ToLowerInvariant() };
                }
                else if (nested != null)
                {
                    mapping = new() { ["type"] = "nested", ["properties"] = Map(elementType, depth + 1) };
                }
                else
                {
                    mapping = new() { ["type"] = TypeName(elementType) };
                    if (mapping["type"] is "object")
                    {
                        mapping["properties"] = Map(elementType, depth + 1);
                    }
                    else if (mapping["type"] is "text")
                    {
                        mapping["fields"] = new Dictionary<string, object> { ["keyword"] = new Dictionary<string, object> { ["type"] = "keyword", ["ignore_above"] = 256 } };
                    }
                }
                properties[name] = mapping;
            }
            return properties;
        }

        /// <summary>
        /// Here short maps to integer, float to double, and any other type, char and TimeSpan among
        /// them, to object with its own properties; the package's automapping gives short, float,
        /// keyword for char and long for TimeSpan.
        /// </summary>
        private static string TypeName(Type type)
        {
            if (type == typeof(string))
            {
                return "text";
            }
            if (type == typeof(Guid))
            {
                return "keyword";
            }
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
            {
                return "date";
            }
            if (type == typeof(bool))
            {
                return "boolean";
            }
            if (type.IsEnum || type == typeof(int) || type == typeof(short))
            {
                return "integer";
            }
            if (type == typeof(long))
            {
                return "long";
            }
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                return "double";
            }
            return "object";
        }
    }

    public class PutIndexTemplateDescriptor : Descriptor, IRequest
    {
        private readonly string _Name;

        public PutIndexTemplateDescriptor(string name)
        {
            _Name = name;
        }

        public PutIndexTemplateDescriptor IndexPatterns(params string[] patterns)
        {
            Body["index_patterns"] = patterns;
            return this;
        }

        public PutIndexTemplateDescriptor Settings(Func<IndexSettingsDescriptor, IndexSettingsDescriptor> settings)
        {
            Body["settings"] = settings(new IndexSettingsDescriptor());
            return this;
        }

        public PutIndexTemplateDescriptor Map(Func<TypeMappingDescriptor<object>, TypeMappingDescriptor<object>> mapping)
        {
            Body["mappings"] = mapping(new TypeMappingDescriptor<object>());
            return this;
        }

        internal RequestSpec Build() => new(HttpMethod.Put, $"_template/{Uri.EscapeDataString(_Name)}", Body);
    }

    public class CreateIndexDescriptor : Descriptor, IRequest
    {
        private readonly string _Index;

        public CreateIndexDescriptor(string index)
        {
            _Index = index;
        }

        public CreateIndexDescriptor Settings(Func<IndexSettingsDescriptor, IndexSettingsDescriptor> settings)
        {
            Body["settings"] = settings(new IndexSettingsDescriptor());
            return this;
        }

        public CreateIndexDescriptor Map<T>(Func<TypeMappingDescriptor<T>, TypeMappingDescriptor<T>> mapping)
        {
            Body["mappings"] = mapping(new TypeMappingDescriptor<T>());
            return this;
        }

        internal RequestSpec Build() => new(HttpMethod.Put, Uri.EscapeDataString(_Index), Body);
    }

    public class PutMappingDescriptor<T> : Descriptor, IRequest
    {
        private Indices _Index;

        public PutMappingDescriptor<T> Index(Indices index)
        {
            _Index = index;
            return this;
        }

        public PutMappingDescriptor<T> Properties(Func<PropertiesDescriptor<T>, PropertiesDescriptor<T>> properties)
        {
            Body["properties"] = properties(new PropertiesDescriptor<T>());
            return this;
        }

        /// <summary>
        /// With no Index call the path is just /_mapping and names no index; the package's
        /// descriptor falls back to the default index inferred for T.
        /// </summary>
        internal RequestSpec Build() => new(HttpMethod.Put, $"{_Index}/_mapping", Body);
    }
}
