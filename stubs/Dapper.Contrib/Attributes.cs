// Stands in for the attributes of the Dapper.Contrib package (not served here); only those the
// project's Dapper classes carry.
using System;

namespace Dapper.Contrib.Extensions
{
    /// <summary>Names the table a class is written to.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName)
        {
            Name = tableName;
        }

        public string Name { get; set; }
    }

    /// <summary>A key the database generates: left out of inserts and read back afterwards.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }

    /// <summary>A key the caller assigns: written by inserts.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ExplicitKeyAttribute : Attribute
    {
    }

    /// <summary>A property that is never written to the table.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ComputedAttribute : Attribute
    {
    }
}
