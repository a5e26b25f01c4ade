// Stand-in for the game-memory reading library HackF5.UnitySpy.HearthstoneLib, which no registry
// serves, for a game that does not run here: only the members that the reader calls. It attaches to
// a running process by name, but reads the game's state from the JSON file named by
// HEARTHSTONE_STATE, anew at every call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace HackF5.UnitySpy.HearthstoneLib
{
  public interface IRank
  {
    int LeagueId { get; }
    int RankValue { get; }
    int StarLevel { get; }
    int LegendRank { get; }
    int SeasonId { get; }
  }

  public interface IMatchInfo
  {
    int FormatType { get; }
    int GameType { get; }
    MatchPlayer LocalPlayer { get; }
  }

  public class Rank : IRank
  {
    public int LeagueId { get; set; }
    public int RankValue { get; set; }
    public int StarLevel { get; set; }
    public int LegendRank { get; set; }
    public int SeasonId { get; set; }
  }

  public class MatchPlayer
  {
    public Rank Standard { get; set; }
  }

  public class MatchInfo : IMatchInfo
  {
    public int FormatType { get; set; }
    public int GameType { get; set; }
    public MatchPlayer LocalPlayer { get; set; }
  }

  public class CollectionCard
  {
    public string CardId { get; set; }
    public int Count { get; set; }
    public int PremiumCount { get; set; }
    public int DiamondCount { get; set; }
    public int SignatureCount { get; set; }
    public int MaxCount { get; set; }
  }

  public class MousedOverCard
  {
    public string CardId { get; set; }
    public int EntityId { get; set; }
    public int PlayerId { get; set; }
    public int Zone { get; set; }
  }

  /// <summary>
  /// The state file's layout; a member it leaves out reads as empty.
  /// </summary>
  public class GameState
  {
    public bool CollectionInitialized { get; set; }
    public int CollectionSize { get; set; }
    public List<CollectionCard> CollectionCards { get; set; }
    public List<string> Services { get; set; }
    public List<string> NetCacheServices { get; set; }
    public MatchInfo MatchInfo { get; set; }
    public string Region { get; set; }
    public bool GameMenuOpen { get; set; }
    public MousedOverCard MousedOverCard { get; set; }
  }

  public class MindVision : IDisposable
  {
    readonly Process process;

    /// <summary>
    /// Throws when no process of that name runs.
    /// </summary>
    public MindVision(object a, string processName, object b)
    {
      process = Process.GetProcessesByName(processName).FirstOrDefault();
      if (process == null)
        throw new InvalidOperationException("No process named " + processName + " is running.");
    }

    public bool IsRunning() { return !process.HasExited; }
    public bool IsCollectionInit() { return State().CollectionInitialized; }
    public int GetCollectionSize() { return State().CollectionSize; }
    public List<CollectionCard> GetCollectionCards() { return State().CollectionCards; }
    public List<string> ListServices() { return State().Services; }
    public List<string> ListNetCacheServices() { return State().NetCacheServices; }
    public IMatchInfo GetMatchInfo() { return State().MatchInfo; }
    public string GetCurrentRegion() { return State().Region; }
    public bool IsGameMenuOpen() { return State().GameMenuOpen; }
    public MousedOverCard GetCurrentMousedOverCard() { return State().MousedOverCard; }

    public void Dispose() { process.Dispose(); }

    static GameState State()
    {
      string text = File.ReadAllText(Environment.GetEnvironmentVariable("HEARTHSTONE_STATE"));
      return new JavaScriptSerializer().Deserialize<GameState>(text);
    }
  }
}
