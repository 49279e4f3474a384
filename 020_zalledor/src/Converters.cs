/*
 * Persistence-model converters for DynamoDB: one stores a DateTime as its tick count in a numeric
 * attribute, the other stores a JSON string as a nested map. Null input makes ToEntry throw, and
 * FromEntry reverses it.
 */
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.DocumentModel;

internal class TimestampConverter : IPropertyConverter
{
    public DynamoDBEntry ToEntry(object value)
    {
        ArgumentOutOfRangeException.ThrowIfEqual(value, null);
        // Kind is not stored, so FromEntry marks every value UTC; one second after
        // DateTime.MinValue is stored as "10000000".
        var ticks = ((DateTime)value).Ticks;
        DynamoDBEntry entry = new Primitive
        {
            Value = ticks.ToString(),
            Type = DynamoDBEntryType.Numeric
        };
        return entry;
    }

    public object FromEntry(DynamoDBEntry entry)
    {
        if (entry is not Primitive primitive || primitive.Value is not string || string.IsNullOrEmpty((string)primitive.Value))
        {
            throw new ArgumentOutOfRangeException(nameof(entry));
        }

        var ticks = long.Parse((string)primitive.Value);
        return new DateTime(ticks, DateTimeKind.Utc);
    }
}

internal class MapJsonConverter : IPropertyConverter
{
    public DynamoDBEntry ToEntry(object value)
    {
        ArgumentOutOfRangeException.ThrowIfEqual(value, null);
        return Document.FromJson((string)value);
    }

    public object FromEntry(DynamoDBEntry entry)
    {
        // Any entry that is not a map-style Document is rejected.
        var doc = entry as Document ?? throw new ArgumentOutOfRangeException(nameof(entry));
        return doc.ToJson();
    }
}
