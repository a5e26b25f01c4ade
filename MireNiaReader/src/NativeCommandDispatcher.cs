/*
 * Maps the first argument to a reader and returns its result without writing anything. "diagnose"
 * goes to the diagnostics reader, which opens its own attachment. Region, collection and rank
 * share one lease that is opened here and disposed after the read. Any exception, including one
 * from opening the lease, becomes a failure with exit code 1 that carries the full exception text
 * and the command.
 */
namespace MireNia.Reader {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    internal sealed class NativeCommandDispatcher {
        private readonly NativeProcessAttachment _attachment;
        private readonly NativeDiagnosticsReader _diagnostics;

        /// <summary>
        /// Both parameters are optional so an opener and a process probe can be injected. The
        /// diagnostics reader shares the same attachment.
        /// </summary>
        internal NativeCommandDispatcher(NativeProcessAttachment attachment = null, Func<Process[]> probe = null) {
            _attachment = attachment ?? new NativeProcessAttachment();
            _diagnostics = new NativeDiagnosticsReader(_attachment, probe);
        }

        internal NativeCommandResult Dispatch(string[] args) {
            // Empty args or a null first argument give "", which falls through to the usage
            // failure.
            var command = args.Length > 0 ? (args[0] ?? "").Trim().ToLowerInvariant() : "";
            try {
                if (command == "diagnose") return _diagnostics.Read();
                // Unrecognised commands return code 2 before any attachment is opened.
                if (command != "region" && command != "collection" && command != "rank") {
                    return NativeCommandResult.Fail("usage: mirenia-reader.exe collection|rank|diagnose", 2);
                }
                using (var lease = _attachment.Open()) {
                    switch (command) {
                        case "region": return NativeCommandResult.Ok(new Dictionary<string, object> { { "region", NativeRegionReader.Read(lease) } });
                        case "collection": return NativeCollectionReader.Read(lease);
                        // Only "rank" reaches this case, because the check above filtered out
                        // every other command.
                        default: return NativeRankReader.Read(lease);
                    }
                }
            } catch (Exception ex) {
                return NativeCommandResult.Fail(ex.GetType().Name + ": " + ex.Message, 1, new Dictionary<string, object> {
                    { "exception", ex.ToString() },
                    { "command", command }
                });
            }
        }
    }
}
