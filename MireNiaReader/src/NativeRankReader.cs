/*
 * Reads the local player's Standard rank from the current match info. It returns a success only
 * when the rank passes a range check; otherwise it fails with code 3 and a payload describing what
 * was found. Every result includes the region and the source "unityspy-matchinfo". RankObject is
 * shared with the diagnostics reader to flatten a rank into five fields.
 */
namespace MireNia.Reader {
    using System.Collections.Generic;
    using HackF5.UnitySpy.HearthstoneLib;

    internal static class NativeRankReader {
        public static NativeCommandResult Read(VisionLease lease) {
            var vision = lease.Vision;
            // A GetMatchInfo call that throws is treated the same as no match.
            var match = NativeRead.Safe(() => vision.GetMatchInfo(), (IMatchInfo)null);
            var local = match == null ? null : match.LocalPlayer;
            var standard = local == null ? null : local.Standard;
            if (standard == null)
                return NativeCommandResult.Fail("Hearthstone Standard rank is not ready; MatchInfo becomes available after a ranked game starts", 3, new Dictionary<string, object> {
                    { "match_available", match != null },
                    { "region", NativeRegionReader.Read(lease) },
                    { "local_player_available", local != null },
                    { "source", "unityspy-matchinfo" }
                });
            // The rank is accepted if LegendRank is positive, or if LeagueId is 1 to 5 and
            // RankValue is 1 to 10. For example, LeagueId 3, RankValue 7, LegendRank 0 passes,
            // while LeagueId 0 with LegendRank 0 fails and echoes the raw values.
            if (standard.LegendRank <= 0 && (standard.LeagueId < 1 || standard.LeagueId > 5 || standard.RankValue < 1 || standard.RankValue > 10))
                return NativeCommandResult.Fail("Hearthstone Standard rank is not ready; MatchInfo did not contain a usable Standard medal", 3, new Dictionary<string, object> {
                    { "source", "unityspy-matchinfo" },
                    { "LeagueId", standard.LeagueId },
                    { "region", NativeRegionReader.Read(lease) },
                    { "RankValue", standard.RankValue },
                    { "StarLevel", standard.StarLevel },
                    { "LegendRank", standard.LegendRank },
                    { "SeasonId", standard.SeasonId }
                });
            return NativeCommandResult.Ok(new Dictionary<string, object> {
                { "source", "unityspy-matchinfo" },
                { "current", RankObject(standard) },
                { "region", NativeRegionReader.Read(lease) },
                { "game_type", match == null ? 0 : (int)match.GameType },
                { "format_type", match == null ? 0 : (int)match.FormatType }
            });
        }
        /// <summary>
        /// There is no null check here; both callers pass only a rank they have already checked for
        /// null.
        /// </summary>
        internal static Dictionary<string, object> RankObject(IRank rank) {
            return new Dictionary<string, object> {
                { "LeagueId", rank.LeagueId },
                { "RankValue", rank.RankValue },
                { "StarLevel", rank.StarLevel },
                { "LegendRank", rank.LegendRank },
                { "SeasonId", rank.SeasonId }
            };
        }
    }
}
