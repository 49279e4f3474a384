// Stands in for the insert/update extensions of the Dapper.Contrib package (not served here). Only
// the members the project calls: the SQL is built from the class's Table/Key/ExplicitKey/Computed
// attributes, with every value passed as a parameter, and run through Dapper.
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dapper.Contrib.Extensions
{
    public static class SqlMapperExtensions
    {
        private class TypeInfo
        {
            public string Table;
            public PropertyInfo[] Keys;
            public PropertyInfo[] ExplicitKeys;
            public PropertyInfo[] Written;
        }

        private static readonly ConcurrentDictionary<Type, TypeInfo> _TypeInfos = new ConcurrentDictionary<Type, TypeInfo>();

        private static TypeInfo GetTypeInfo(Type type) => _TypeInfos.GetOrAdd(type, t =>
        {
            var props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToArray();
            // Only [Key] marks a generated key in this stub, while Dapper.Contrib, when no
            // property carries [Key], also takes a property named Id, in any case, as the key.
            var keys = props.Where(p => p.IsDefined(typeof(KeyAttribute), true)).ToArray();
            var explicitKeys = props.Where(p => p.IsDefined(typeof(ExplicitKeyAttribute), true)).ToArray();
            // Without [Table] the table here is the bare class name, while Dapper.Contrib adds an
            // "s" to the class name.
            return new TypeInfo
            {
                Table = t.GetCustomAttribute<TableAttribute>(true)?.Name ?? t.Name,
                Keys = keys,
                ExplicitKeys = explicitKeys,
                Written = props.Where(p => !keys.Contains(p) && !p.IsDefined(typeof(ComputedAttribute), true)).ToArray()
            };
        });

        /// <summary>
        /// Any connection whose type is not named SqlConnection gets MySQL backtick quoting and
        /// LAST_INSERT_ID in this stub, while Dapper.Contrib picks its dialect from a longer list
        /// of connection types and falls back to SQL Server for unknown ones.
        /// </summary>
        private static bool IsSqlServer(IDbConnection connection) => connection.GetType().Name == "SqlConnection";

        private static string Quote(IDbConnection connection, string name) => IsSqlServer(connection) ? $"[{name}]" : $"`{name}`";

        private static string GetInsertSql(IDbConnection connection, TypeInfo info)
        {
            var columns = string.Join(", ", info.Written.Select(p => Quote(connection, p.Name)));
            var values = string.Join(", ", info.Written.Select(p => "@" + p.Name));
            var sql = $"insert into {info.Table} ({columns}) values ({values});";
            if (info.Keys.Length == 0) return sql;
            return sql + (IsSqlServer(connection) ? " select cast(SCOPE_IDENTITY() as bigint);" : " select LAST_INSERT_ID();");
        }

        private static void SetKey(object entity, TypeInfo info, object id)
        {
            // Only a single generated key can be told apart from the insert's result.
            if (info.Keys.Length != 1 || id == null || id is DBNull) return;
            var key = info.Keys[0];
            if (!key.CanWrite) return;
            var keyType = Nullable.GetUnderlyingType(key.PropertyType) ?? key.PropertyType;
            key.SetValue(entity, Convert.ChangeType(id, keyType));
        }

        /// <summary>
        /// Inserts the entity; returns the generated key (0 when the class has none), which is also
        /// set on its [Key] property.
        /// </summary>
        public static long Insert<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            // A list passed as the entity is treated as one object in this stub, while
            // Dapper.Contrib inserts each element of it and returns how many were inserted.
            var info = GetTypeInfo(entityToInsert.GetType());
            var sql = GetInsertSql(connection, info);
            if (info.Keys.Length == 0)
            {
                connection.Execute(sql, entityToInsert, transaction, commandTimeout);
                return 0;
            }
            var id = connection.ExecuteScalar(sql, entityToInsert, transaction, commandTimeout);
            SetKey(entityToInsert, info, id);
            return id == null || id is DBNull ? 0 : Convert.ToInt64(id);
        }

        public static async Task<int> InsertAsync<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var info = GetTypeInfo(entityToInsert.GetType());
            var sql = GetInsertSql(connection, info);
            if (info.Keys.Length == 0)
            {
                await connection.ExecuteAsync(sql, entityToInsert, transaction, commandTimeout);
                return 0;
            }
            var id = await connection.ExecuteScalarAsync(sql, entityToInsert, transaction, commandTimeout);
            SetKey(entityToInsert, info, id);
            return id == null || id is DBNull ? 0 : Convert.ToInt32(id);
        }

        /// <summary>
        /// Writes every non-key, non-computed property to the row matched by all of the keys;
        /// returns whether a row was matched.
        /// </summary>
        public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var info = GetTypeInfo(entityToUpdate.GetType());
            var keys = info.Keys.Concat(info.ExplicitKeys).ToArray();
            if (keys.Length == 0) throw new ArgumentException($"{info.Table} has no [Key] or [ExplicitKey] property to update by");
            var columns = info.Written.Where(p => !keys.Contains(p));
            var sql = $"update {info.Table} set {string.Join(", ", columns.Select(p => $"{Quote(connection, p.Name)} = @{p.Name}"))}"
                + $" where {string.Join(" and ", keys.Select(p => $"{Quote(connection, p.Name)} = @{p.Name}"))}";
            return await connection.ExecuteAsync(sql, entityToUpdate, transaction, commandTimeout) > 0;
        }
    }
}
