/*
 * Gives any stack an Unwind call that empties it until the returned object is disposed.
 */
using System.Collections.Generic;

namespace Quaratia.Mivitor.Extensions {
    internal static class StackExtensions {
        public static StackUnwindDisposable<T> Unwind<T>(this Stack<T> stack) {
            return new StackUnwindDisposable<T>(stack);
        }
    }
}
