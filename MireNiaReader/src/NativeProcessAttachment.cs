/*
 * Opens MindVision connections to the process named "Hearthstone" and wraps each one in a lease
 * that disposes it at most once. The opener can be replaced through the constructor.
 */
namespace MireNia.Reader {
    using System;
    using System.Threading;
    using HackF5.UnitySpy.HearthstoneLib;

    internal sealed class VisionLease : IDisposable {
        private MindVision _vision;
        internal VisionLease(MindVision vision) { _vision = vision; }
        internal MindVision Vision { get { return _vision; } }
        public void Dispose() {
            // Exchange clears the field atomically, so repeated or concurrent Dispose calls
            // dispose the vision at most once; after that, Vision returns null.
            var vision = Interlocked.Exchange(ref _vision, null);
            if (vision != null) vision.Dispose();
        }
    }

    internal sealed class NativeProcessAttachment {
        private readonly Func<MindVision> _open;
        internal NativeProcessAttachment(Func<MindVision> open = null) {
            _open = open ?? (() => new MindVision(null, "Hearthstone", null));
        }
        /// <summary>
        /// Each call opens a new connection, and the caller owns the lease and must dispose it.
        /// </summary>
        internal VisionLease Open() { return new VisionLease(_open()); }
    }
}
