/*
 * Turns the collection read through the lease into a flat list of rows, one for each card id and
 * count field whose value is above zero, and returns them in a success result. If the collection
 * is null or empty, or no rows come out of it, it returns a failure with code 3. Region and the
 * collection-initialized flag are read with fallbacks, so those two reads cannot throw.
 */
namespace MireNia.Reader {
    using System;
    using System.Collections.Generic;
    using HackF5.UnitySpy.HearthstoneLib;

    internal static class NativeCollectionReader {
        public static NativeCommandResult Read(VisionLease lease) {
            // This falls back to false so a failing probe does not stop the card read below, which
            // is not wrapped and so lets its exceptions reach the caller.
            var collectionInitialized = NativeRead.Safe(() => lease.Vision.IsCollectionInit(), false);
            var cards = lease.Vision.GetCollectionCards();
            if (cards == null || cards.Count == 0) {
                return NativeCommandResult.Fail("Hearthstone collection is not ready", 3, new Dictionary<string, object> {
                    { "collection_initialized", collectionInitialized },
                    { "collection_size", NativeRead.Safe(() => lease.Vision.GetCollectionSize(), 0) }
                });
            }
            // The capacity assumes about two rows per group. For example, a card with Count 2 and
            // PremiumCount 1 gives two rows, with premium_type 0 and 1.
            var result = new List<Dictionary<string, object>>(cards.Count * 2);
            foreach (var card in cards) {
                if (card == null || string.IsNullOrWhiteSpace(card.CardId)) continue;
                AddCard(result, card.CardId, card.Count, 0);
                AddCard(result, card.CardId, card.PremiumCount, 1);
                AddCard(result, card.CardId, card.DiamondCount, 2);
                AddCard(result, card.CardId, card.SignatureCount, 3);
                // MaxCount is emitted like the finish counts, as a row with premium_type 4.
                AddCard(result, card.CardId, card.MaxCount, 4);
            }
            // This is reached when every group was null, had a blank id, or had no count above
            // zero.
            if (result.Count == 0)
                return NativeCommandResult.Fail("Hearthstone collection is not ready", 3);
            return NativeCommandResult.Ok(new Dictionary<string, object> {
                { "source", "unityspy-collection" },
                { "region", NativeRegionReader.Read(lease) },
                { "collection_initialized", collectionInitialized },
                { "card_groups", cards.Count },
                { "cards", result }
            });
        }

        /// <summary>
        /// A count of zero or less adds no row, and trial_count is always 0.
        /// </summary>
        private static void AddCard(List<Dictionary<string, object>> rows, string cardId, int count, int premium) {
            if (count <= 0) return;
            rows.Add(new Dictionary<string, object> {
                { "card_id", cardId },
                { "count", count },
                { "premium_type", premium },
                { "trial_count", 0 }
            });
        }
    }
}
