/*
 * Empties a stack on construction and puts the same elements back, in the same order, on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Mivitor.Extensions {
    internal class StackUnwindDisposable<T> : IDisposable {
        readonly Stack<T> _Stack;
        readonly T[] _Elements;

        public StackUnwindDisposable(Stack<T> stack) {
            _Stack = stack;
            _Elements = stack.ToArray();
            stack.Clear();
        }

        public void Dispose() {
            // ToArray lists elements top first, so pushing from the last index back restores the
            // old top on top; each further Dispose pushes them all again.
            for (int i = _Elements.Length - 1; i >= 0; i--) {
                _Stack.Push(_Elements[i]);
            }
        }
    }
}
