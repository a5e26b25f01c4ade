/*
 * Exercises the reader in two ways. Run starts mirenia-reader.exe under mono with the state file
 * path in HEARTHSTONE_STATE and parses each line it prints as a JSON object. Dispatch and
 * NativeHoverReader.Watch run the same commands in this process, with HEARTHSTONE_STATE set for
 * the whole process. The GameProcess fixture keeps a process named Hearthstone alive for the whole
 * class, and diagnose counts it. The exit codes checked here are 0 for success, 1 for an
 * exception, 2 for a usage error, 3 for data not ready and 4 for no game process; because the
 * environment variable is shared process-wide, test parallelization is disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MireNia.Reader.Tests
{
  // A process named Hearthstone, a copy of sleep, for the reader to attach to.
  public sealed class GameProcess : IDisposable
  {
    readonly Process process;

    public GameProcess()
    {
      // A fresh random folder lets the copy be named exactly Hearthstone without meeting a file
      // left by an earlier run, since File.Copy throws when the target already exists.
      string file = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "Hearthstone");
      File.Copy("/bin/sleep", file);
      // The 600-second sleep outlasts the test run, and Dispose kills it instead of waiting for it
      // to finish.
      process = Process.Start(file, "600");
    }

    public void Dispose()
    {
      process.Kill();
      process.Dispose();
    }
  }

  public class ReaderTests : IClassFixture<GameProcess>
  {
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Sample = Path.Combine(Folder, "state.json");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    // Runs mirenia-reader.exe on Mono as its users do; one parsed JSON object a line.
    static (int Code, List<Dictionary<string, object>> Lines) Run(string stateFile, params string[] args)
    {
      // The exe path is quoted but the arguments are joined with single spaces and no quotes, so
      // each argument must be one word, as every caller here passes.
      var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "mirenia-reader.exe") + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
      // The variable is set only on the child's start info, so Run leaves this process's
      // environment as it was.
      start.EnvironmentVariables["HEARTHSTONE_STATE"] = stateFile;
      using (Process process = Process.Start(start))
      {
        var lines = new List<Dictionary<string, object>>();
        string line;
        // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
        // output pipe.
        while ((line = process.StandardOutput.ReadLine()) != null)
          lines.Add(Json.Deserialize<Dictionary<string, object>>(line));
        process.WaitForExit();
        return (process.ExitCode, lines);
      }
    }

    static string StateFile(string json)
    {
      string file = Path.GetTempFileName();
      File.WriteAllText(file, json);
      return file;
    }

    // Dispatches in this process, reading the given state.
    static NativeCommandResult Dispatch(string json, string command, NativeProcessAttachment attachment = null)
    {
      // The variable is set in this process because the dispatcher reads the state here; each call
      // writes a new temp file, so no two tests share one.
      Environment.SetEnvironmentVariable("HEARTHSTONE_STATE", StateFile(json));
      return new NativeCommandDispatcher(attachment).Dispatch(new[] { command });
    }

    /// <summary>
    /// JavaScriptSerializer turns nested JSON objects into Dictionary&lt;string, object&gt;, and
    /// this cast lets the tests read them.
    /// </summary>
    static Dictionary<string, object> Object(object value) { return (Dictionary<string, object>)value; }

    [Fact]
    public void CollectionPrintsOneRowPerCardAndTierWithACount()
    {
      var (code, lines) = Run(Sample, "collection");
      Assert.Equal(0, code);
      Assert.Equal(4, lines[0]["card_groups"]);
      // The cards array arrives as a non-generic collection of dictionaries; each row is flattened
      // to card/premium=count so that the order and all six rows are checked in one assert.
      var rows = ((System.Collections.IEnumerable)lines[0]["cards"]).Cast<Dictionary<string, object>>().Select(r => r["card_id"] + "/" + r["premium_type"] + "=" + r["count"]);
      Assert.Equal(new[] { "CS2_029/0=2", "CS2_029/1=1", "CS2_029/4=2", "EX1_001/0=1", "EX1_001/2=1", "EX1_001/3=1" }, rows);
    }

    [Fact]
    public void CollectionIsNotReadyWithoutARow()
    {
      // An empty card list is not ready (exit 3) even though CollectionSize is 9, and that size is
      // echoed back in the payload.
      NativeCommandResult empty = Dispatch("{\"CollectionSize\": 9, \"CollectionCards\": []}", "collection");
      Assert.Equal(3, empty.ExitCode);
      Assert.Equal(false, empty.Payload["collection_initialized"]);
      Assert.Equal(9, empty.Payload["collection_size"]);
      // One entry has no Count and the other no CardId, so neither forms a row; with no
      // CollectionSize in the state, the payload leaves out collection_size.
      NativeCommandResult noRow = Dispatch("{\"CollectionCards\": [{\"CardId\": \"A\"}, {\"Count\": 2}]}", "collection");
      Assert.Equal(3, noRow.ExitCode);
      Assert.False(noRow.Payload.ContainsKey("collection_size"));
    }

    [Fact]
    public void RankPrintsTheStandardMedal()
    {
      var (code, lines) = Run(Sample, "rank");
      Assert.Equal(0, code);
      Assert.Equal(5, Object(lines[0]["current"])["LeagueId"]);
      Assert.Equal(3, Object(lines[0]["current"])["RankValue"]);
      Assert.Equal(7, lines[0]["game_type"]);
      Assert.Equal("US", lines[0]["region"]);
    }

    [Theory]
    [InlineData("{}", false, false)]
    [InlineData("{\"MatchInfo\": {}}", true, false)]
    public void RankIsNotReadyWithoutAMedal(string json, bool match, bool local)
    {
      // The two cases separate the flags: no MatchInfo clears both, while an empty MatchInfo sets
      // match_available but still has no local player.
      NativeCommandResult result = Dispatch(json, "rank");
      Assert.Equal(3, result.ExitCode);
      Assert.Equal(match, result.Payload["match_available"]);
      Assert.Equal(local, result.Payload["local_player_available"]);
    }

    [Theory]
    [InlineData(0, 5, 11, 3)]
    [InlineData(0, 0, 5, 3)]
    [InlineData(0, 1, 10, 0)]
    [InlineData(12, 0, 0, 0)]
    public void RankNeedsAMedalInBoundsOrALegendRank(int legendRank, int leagueId, int rankValue, int code)
    {
      // In the worked cases, LegendRank 12 passes even with league and rank 0, and league 1 with
      // rank 10 passes; league 0, or league 5 with rank 11, gives 3.
      string json = "{\"MatchInfo\": {\"LocalPlayer\": {\"Standard\": {\"LegendRank\": " + legendRank + ", \"LeagueId\": " + leagueId + ", \"RankValue\": " + rankValue + "}}}}";
      Assert.Equal(code, Dispatch(json, "rank").ExitCode);
    }

    [Fact]
    public void RegionPrintsTheRegionOrUnknown()
    {
      Assert.Equal("US", Run(Sample, "region").Lines[0]["region"]);
      // An empty state has no region, which is reported as the string UNKNOWN rather than as an
      // error.
      Assert.Equal("UNKNOWN", Dispatch("{}", "region").Payload["region"]);
    }

    [Fact]
    public void DiagnosePrintsTheProcessesAndTheReaderState()
    {
      var (code, lines) = Run(Sample, "diagnose");
      Assert.Equal(0, code);
      // The count is non-zero because the GameProcess fixture is running.
      Assert.NotEqual(0, lines[0]["process_count"]);
      Assert.Equal(true, lines[0]["mindvision_open"]);
      Assert.Equal(true, lines[0]["is_running"]);
      Assert.Equal(33, Object(lines[0]["standard_rank"])["StarLevel"]);
    }

    [Fact]
    public void DiagnoseFailsOnlyWithoutAProcess()
    {
      // The second argument replaces the process lookup, and an empty array gives exit 4 with
      // process_count 0.
      NativeCommandResult none = new NativeCommandDispatcher(null, () => new Process[0]).Dispatch(new[] { "diagnose" });
      Assert.Equal(4, none.ExitCode);
      Assert.Equal(0, none.Payload["process_count"]);
      // An attachment whose factory throws still lets diagnose succeed, and the failure is
      // reported as Type: message in reader_error.
      var failing = new NativeProcessAttachment(() => throw new InvalidOperationException("no access"));
      NativeCommandResult failedAttach = new NativeCommandDispatcher(failing).Dispatch(new[] { "diagnose" });
      Assert.Equal(0, failedAttach.ExitCode);
      Assert.Equal(false, failedAttach.Payload["mindvision_open"]);
      Assert.Equal("InvalidOperationException: no access", failedAttach.Payload["reader_error"]);
    }

    [Fact]
    public void HoverStreamWritesTheHoveredCardUntilItsParentExits()
    {
      using (Process parent = Process.Start("sleep", "2"))
      {
        // The reader watches the two-second sleep parent by its id and stops once it exits; the
        // range loosely bounds how many lines are written in that time.
        var (code, lines) = Run(Sample, "hover-stream", parent.Id.ToString());
        Assert.Equal(0, code);
        Assert.InRange(lines.Count, 2, 21);
        Assert.All(lines, l => Assert.Equal(42, l["entity_id"]));
      }
    }

    [Fact]
    public void HoverStreamReportsAnEmptyCardWhileTheMenuIsOpenAndFailsForAnUnknownParent()
    {
      // With the game menu open, the hovered card is reported as empty, with card_id "" and
      // entity_id null, even though MousedOverCard holds a card.
      Environment.SetEnvironmentVariable("HEARTHSTONE_STATE", StateFile("{\"GameMenuOpen\": true, \"MousedOverCard\": {\"CardId\": \"A\"}}"));
      var output = new StringWriter();
      using (Process parent = Process.Start("sleep", "1"))
        Assert.Equal(0, NativeHoverReader.Watch(output, parent.Id));
      Assert.StartsWith("{\"card_id\":\"\",\"entity_id\":null,", output.ToString());
      output = new StringWriter();
      // int.MaxValue is not a live process id, so Watch returns 1 after writing exactly one error
      // line.
      Assert.Equal(1, NativeHoverReader.Watch(output, int.MaxValue));
      Assert.StartsWith("{\"ok\":false,\"error\":\"Hover reader unavailable: ", output.ToString());
      Assert.Single(output.ToString().Trim().Split('\n'));
    }

    [Fact]
    public void AnUnknownCommandIsAUsageError()
    {
      var (code, lines) = Run(Sample, "bogus");
      Assert.Equal(2, code);
      Assert.Equal("usage: mirenia-reader.exe collection|rank|diagnose", lines[0]["error"]);
    }

    [Fact]
    public void UsageErrorsComeBeforeAttachingAndExceptionsGiveCodeOne()
    {
      int attached = 0;
      var failing = new NativeProcessAttachment(() => { attached++; throw new InvalidOperationException("gone"); });
      // No arguments is a usage error (exit 2), and the attach counter stays 0, so usage is
      // checked before the attachment is opened.
      Assert.Equal(2, new NativeCommandDispatcher(failing).Dispatch(new string[0]).ExitCode);
      Assert.Equal(0, attached);
      // The command is trimmed and lower-cased before use, as the payload's command field shows;
      // the throwing attachment then gives exit code 1 with Type: message in error.
      NativeCommandResult result = new NativeCommandDispatcher(failing).Dispatch(new[] { " RANK " });
      Assert.Equal(1, result.ExitCode);
      Assert.Equal("rank", result.Payload["command"]);
      Assert.Equal("InvalidOperationException: gone", result.Payload["error"]);
    }
  }
}
