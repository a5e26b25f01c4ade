namespace MireNia.Reader {
    using System;

    internal static class NativeRead {
        /// <summary>
        /// Returns func's value, or the fallback if it throws any exception, which is discarded.
        /// </summary>
        internal static T Safe<T>(Func<T> func, T fallback) {
            try { return func(); } catch { return fallback; }
        }
    }
}
