/*
 * Writes the card under the mouse as one JSON line about every 100 ms while the process with the
 * given id is running, then returns 0. While the game menu is open or nothing is hovered, the line
 * has an empty card_id and null ids. Any exception ends the stream with one failure line and exit
 * code 1.
 */
namespace MireNia.Reader {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    internal static class NativeHoverReader {
        internal static int Watch(TextWriter output, int parentId) {
            try {
                // One lease is held for the whole stream rather than one per poll. GetProcessById
                // throws if the id is not running, which leads to the failure path.
                using (var lease = new NativeProcessAttachment().Open()) using (var parent = Process.GetProcessById(parentId)) {
                    while (!parent.HasExited) {
                        var hover = lease.Vision.IsGameMenuOpen() ? null : lease.Vision.GetCurrentMousedOverCard();
                        var card = new Dictionary<string, object> {
                            { "card_id", hover == null ? "" : hover.CardId },
                            { "entity_id", hover == null ? (object)null : hover.EntityId },
                            { "player_id", hover == null ? (object)null : hover.PlayerId },
                            { "zone", hover == null ? (object)null : hover.Zone }
                        };
                        NativeResponseEncoder.Write(NativeCommandResult.Ok(card), output);
                        // The flush sends each line to the reader at once instead of waiting for
                        // the buffer to fill.
                        output.Flush();
                        Thread.Sleep(100);
                    }
                }
                return 0;
            } catch (Exception ex) {
                return NativeResponseEncoder.Write(NativeCommandResult.Fail("Hover reader unavailable: " + ex.Message, 1), output);
            }
        }
    }
}
