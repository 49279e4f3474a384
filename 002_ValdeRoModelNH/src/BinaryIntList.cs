/*
 * Maps a list of ints to one binary column for NHibernate. NullSafeSet packs each int into four
 * bytes through ToBytes, and NullSafeGet unpacks them four bytes at a time. BitConverter is used
 * in both directions, so bytes follow the machine's byte order. DeepCopy gives the cache its own
 * list.
 */
using System.Data;
using System.Data.Common;
using NHibernate;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;

namespace ValdeRo.Model.NH;

/// <summary>
/// Stores a list of ints as a byte array BLOB in the database.
/// </summary>
public class BinaryIntList : IUserType
{
    public bool IsMutable => false;

    public Type ReturnedType => typeof(IReadOnlyList<int>);

    /// <summary>
    /// 4000 bytes holds at most 1000 ints at four bytes each.
    /// </summary>
    public SqlType[] SqlTypes => [new(DbType.Binary, 4000)];

    public object Assemble(object cached, object owner)
    {
        return DeepCopy(cached);
    }

    public object Disassemble(object value)
    {
        return DeepCopy(value);
    }

    public object Replace(object original, object target, object owner)
    {
        // Since IsMutable is false, we can safely return the original reference
        // No need to create a copy for immutable collections
        return original;
    }

    public object DeepCopy(object value)
    {
        if (value == null) return null;
        var original = (List<int>)value;
        return new List<int>(original);
    }

    /// <summary>
    /// Two nulls are equal and one null is not; otherwise lists must hold the same values in the
    /// same order.
    /// </summary>
    public new bool Equals(object x, object y)
    {
        if (x == null && y == null) return true;
        if (x == null || y == null) return false;

        var list1 = (List<int>)x;
        var list2 = (List<int>)y;

        return list1.SequenceEqual(list2);
    }

    public int GetHashCode(object x)
    {
        if (x == null) return 0;
        return x.GetHashCode();
    }

    public object NullSafeGet(DbDataReader reader, string[] names, ISessionImplementor session, object owner)
    {
        var bytes = (byte[])NHibernateUtil.Binary.NullSafeGet(reader, names[0], session);
        if (bytes == null)
            return null;

        // Any remainder bytes are dropped. The single byte ToBytes writes for an empty list gives
        // 1 / 4 = 0 ints, so it reads back as an empty list.
        int intCount = bytes.Length / sizeof(int);
        var ints = new List<int>(intCount);
        for (var i = 0; i < intCount; i++)
        {
            int value = BitConverter.ToInt32(bytes, i * sizeof(int));
            ints.Add(value);
        }
        return ints;
    }

    public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
    {
        // Null becomes a database NULL, while an empty list is written as one zero byte.
        if (value == null)
        {
            NHibernateUtil.Binary.NullSafeSet(cmd, null, index, session);
            return;
        }

        var intList = (List<int>)value;
        byte[] bytes = ToBytes(intList);
        NHibernateUtil.Binary.NullSafeSet(cmd, bytes, index, session);
    }

    public static byte[] ToBytes(List<int> list)
    {
        if (list == null || list.Count == 0)
            return new byte[1]; //Return minimal data.. nothing was here

        // Int i goes to offset i * 4, so the third value fills bytes 8 to 11.
        var bytes = new byte[list.Count * sizeof(int)];
        for (var i = 0; i < list.Count; i++)
        {
            bool success = BitConverter.TryWriteBytes(bytes.AsSpan(i * sizeof(int)), list[i]);
            if (!success)
            {
                throw new InvalidOperationException("Failed to convert int to byte array.");
            }
        }
        return bytes;
    }
}
