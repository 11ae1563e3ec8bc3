using System;
using System.Collections.Generic;
using System.Globalization;

namespace Replay.Logging
{
    /// <summary>
    /// Nested diagnostic context: a per-thread stack of context texts, pushed for the life of a
    /// using block.
    /// </summary>
    public static class NDC
    {
        [ThreadStatic]
        private static Stack<string> _stack;

        /// <summary>
        /// The current thread's context texts, innermost first.
        /// </summary>
        public static IEnumerable<string> Current => _stack ?? new Stack<string>();

        public static IDisposable Push(string format, params object[] args)
        {
            if (_stack == null)
            {
                _stack = new Stack<string>();
            }

            _stack.Push(args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
            return new Popper(_stack);
        }

        private sealed class Popper : IDisposable
        {
            private Stack<string> _owner;

            public Popper(Stack<string> owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                if (_owner != null && _owner.Count > 0)
                {
                    _owner.Pop();
                }

                _owner = null;
            }
        }
    }
}
