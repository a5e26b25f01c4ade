/*
 * Builds a status report on Hearthstone processes and on what the memory reader can see. It lists
 * each process from the probe and fails with code 4 if there are none. Otherwise it opens a lease
 * and records collection, service and match details, each read with its own fallback. An exception
 * in the try block, such as one from opening the lease, does not fail the report: it is recorded
 * in the error fields, and the result is still Ok with exit code 0.
 */
namespace MireNia.Reader {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using HackF5.UnitySpy.HearthstoneLib;

    internal sealed class NativeDiagnosticsReader {
        private readonly NativeProcessAttachment _attachment;
        private readonly Func<Process[]> _probe;

        internal NativeDiagnosticsReader(NativeProcessAttachment attachment, Func<Process[]> probe = null) {
            _attachment = attachment;
            // By default the probe finds processes by the name "Hearthstone"; a different probe
            // can be passed in.
            _probe = probe ?? (() => Process.GetProcessesByName("Hearthstone"));
        }

        internal NativeCommandResult Read() {
            var result = new Dictionary<string, object>();
            var processes = _probe();
            result["process_count"] = processes.Length;
            // Each property is wrapped because reading another process's module path or start time
            // can throw, which yields 0 or "". ToArray makes the reads happen now.
            result["processes"] = processes.Select(p => new Dictionary<string, object> {
                { "pid", NativeRead.Safe(() => p.Id, 0) },
                { "path", NativeRead.Safe(() => p.MainModule?.FileName ?? "", "") },
                { "started_at", NativeRead.Safe(() => p.StartTime.ToString("o"), "") }
            }).ToArray();
            // The process list is kept in the failure payload as well.
            if (processes.Length == 0)
                return NativeCommandResult.Fail("Hearthstone process not found", 4, result);
            try {
                using (var lease = _attachment.Open()) {
                    var vision = lease.Vision;
                    // This is set only after Open succeeds; the catch below sets it to false.
                    result["mindvision_open"] = true;
                    result["is_running"] = NativeRead.Safe(() => vision.IsRunning(), false);
                    result["collection_initialized"] = NativeRead.Safe(() => vision.IsCollectionInit(), false);
                    result["collection_size"] = NativeRead.Safe(() => vision.GetCollectionSize(), 0);
                    // A null card list throws inside Safe, so this records 0.
                    result["collection_cards"] = NativeRead.Safe(() => vision.GetCollectionCards().Count, 0);
                    result["services"] = NativeRead.Safe(() => vision.ListServices() ?? new List<string>(), new List<string>());
                    result["netcache_services"] = NativeRead.Safe(() => vision.ListNetCacheServices() ?? new List<string>(), new List<string>());
                    // The cast gives T the type IMatchInfo so that null can serve as the fallback.
                    var match = NativeRead.Safe(() => vision.GetMatchInfo(), (IMatchInfo)null);
                    result["match_available"] = match != null;
                    // Without a match, both type fields are 0.
                    result["format_type"] = match == null ? 0 : (int)match.FormatType;
                    result["game_type"] = match == null ? 0 : (int)match.GameType;
                    result["local_player_available"] = match != null && match.LocalPlayer != null;
                    // standard_rank appears only when the whole chain is non-null, and it is added
                    // without the range check that the rank reader applies.
                    if (match != null && match.LocalPlayer != null && match.LocalPlayer.Standard != null)
                        result["standard_rank"] = NativeRankReader.RankObject(match.LocalPlayer.Standard);
                }
            } catch (Exception ex) {
                result["mindvision_open"] = false;
                result["reader_error"] = ex.GetType().Name + ": " + ex.Message;
                result["reader_exception"] = ex.ToString();
            }
            return NativeCommandResult.Ok(result);
        }
    }
}
