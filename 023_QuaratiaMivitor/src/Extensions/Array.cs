/*
 * Hands out one shared zero-length array per element type, created once and reused by every
 * caller.
 */
using System;

namespace Quaratia.Mivitor.Extensions {
    internal class Array {
        public static T[] Empty<T>() {
            return EmptyArray<T>.Value;
        }
    }

    internal static class EmptyArray<T> {
        public static readonly T[] Value = new T[0];
    }
}
