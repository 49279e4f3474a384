// Stand-in for the desktop application's package persistence (not in this repository): the stored
// form of one package, a tree of saveables under a root dictionary, read from and written to JSON.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Quaratia.Platform.ObjectPersistanceContext
{
    public partial class PackagePersistenceContext
    {
        public PackagePersistenceContext(KeyedDictionary root)
        {
            Root = root;
        }

        public KeyedDictionary Root { get; }

        /// <summary>
        /// Every saveable in the package, depth first, starting with the root.
        /// </summary>
        public static IEnumerable<Saveable> Flatten(PackagePersistenceContext context)
        {
            var stack = new Stack<Saveable>();
            stack.Push(context.Root);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                yield return current;

                var children = new List<Saveable>(current.Children);
                for (var i = children.Count - 1; i >= 0; i--)
                {
                    if (children[i] != null)
                    {
                        stack.Push(children[i]);
                    }
                }
            }
        }

        internal void Write(Stream stream)
        {
            using (var writer = new Utf8JsonWriter(stream))
            {
                Write(writer, Root);
            }
        }

        internal static PackagePersistenceContext Read(Stream stream)
        {
            using (var doc = JsonDocument.Parse(stream))
            {
                return new PackagePersistenceContext((KeyedDictionary)Read(doc.RootElement));
            }
        }

        private static void Write(Utf8JsonWriter writer, Saveable saveable)
        {
            switch (saveable)
            {
                case null:
                    writer.WriteNullValue();
                    break;
                case KeyedDictionary dict:
                    writer.WriteStartObject();
                    foreach (var key in dict.Keys)
                    {
                        writer.WritePropertyName(key);
                        Write(writer, dict[key]);
                    }
                    writer.WriteEndObject();
                    break;
                case SaveableList list:
                    writer.WriteStartArray();
                    foreach (var item in list.Items)
                    {
                        Write(writer, item);
                    }
                    writer.WriteEndArray();
                    break;
                case SaveableValue { Value: bool b }:
                    writer.WriteBooleanValue(b);
                    break;
                case SaveableValue { Value: double or int or long } number:
                    writer.WriteNumberValue(System.Convert.ToDouble(number.Value));
                    break;
                default:
                    writer.WriteStringValue(saveable.ToString());
                    break;
            }
        }

        private static Saveable Read(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var dict = new KeyedDictionary();
                    foreach (var property in element.EnumerateObject())
                    {
                        dict[property.Name] = Read(property.Value);
                    }
                    return dict;
                case JsonValueKind.Array:
                    var list = new SaveableList();
                    foreach (var item in element.EnumerateArray())
                    {
                        list.Items.Add(Read(item));
                    }
                    return list;
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    return new SaveableValue(element.GetDouble());
                case JsonValueKind.String:
                    return element.GetString();
                default:
                    return null;
            }
        }
    }
}
