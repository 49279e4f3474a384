using NHibernate.Cfg;
using NHibernate.Dialect;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Puts "valdero_" in front of table names derived from class names; explicit table names and
    /// all column names follow the default strategy unchanged.
    /// </summary>
    public class ValdeRoNamingStrategy : INamingStrategy
    {
        /// <summary>
        /// A shared single instance; changing its Prefix changes names for every configuration
        /// built after that.
        /// </summary>
        private static readonly ValdeRoNamingStrategy _Instance = new ValdeRoNamingStrategy() { Prefix = "valdero_" };
        public static ValdeRoNamingStrategy Instance => _Instance;

        public string Prefix { get; set; }

        public string ClassToTableName(string className)
        {
            // Example: class User maps to table valdero_User.
            return Prefix + DefaultNamingStrategy.Instance.ClassToTableName(className);
        }

        public string PropertyToColumnName(string propertyName)
        {
            return DefaultNamingStrategy.Instance.PropertyToColumnName(propertyName);
        }

        public string TableName(string tableName)
        {
            return DefaultNamingStrategy.Instance.TableName(tableName);
        }

        public string ColumnName(string columnName)
        {
            return DefaultNamingStrategy.Instance.ColumnName(columnName);
        }

        public string PropertyToTableName(string className, string propertyName)
        {
            return DefaultNamingStrategy.Instance.PropertyToTableName(className, propertyName);
        }

        public string LogicalColumnName(string columnName, string propertyName)
        {
            return DefaultNamingStrategy.Instance.LogicalColumnName(columnName, propertyName);
        }
    }
}
