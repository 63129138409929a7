/*
 * Implements the `replay` subcommand, which reads a finished table and its players from TablesMgr
 * and turns the stored turns into rulebook turns keyed by seat. It then loads the table's project
 * and playfield and feeds each turn, in order, to a replay SimulationEngine started with the
 * table's seed. Around every turn it snapshots the engine's board into a card-guid map and diffs
 * the two snapshots, along with the sink's labels, into a ReplayedTurn row that is printed to the
 * report writer. After the last turn it reads the verdict from the plugins' public states, prints
 * it, optionally writes everything as JSON, and returns 0 only when an outcome was found.
 */
using System.Globalization;
using System.CommandLine;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using lanrovel.client.CommonServices;
using lanrovel.client.FSM;
using lanrovel.client.Network;
using lanrovel.lib.BotRunner;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.lib.RuleEngine.Autoplay;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.ruleengine;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace lanrovel.app.BotRun
{
   /// <summary>`botrun replay <table-uid>` — reconstruct a game that is OVER
   /// from TablesMgr alone and report what each recorded turn did.
   ///
   /// The turns, the playfield (from the table's playfield uid or name) and
   /// the standard rulebook are all driven headlessly through the same
   /// SimulationEngine the autoplay bots use; each applied turn is observed
   /// through the engine's board state (cards moved, flipped, revealed or
   /// removed) and the RULEBOOK's labels (the phase it named, e.g.
   /// "Betting/Local", and the seat it resolved the mover to). Read-only: no
   /// write command named in botrun.md is run.
   /// </summary>
   internal static class ReplayCommand
   {
      /// <summary>
      /// Copies GameReport.Json and turns on indentation; it is used only for the --out file.
      /// </summary>
      private static readonly JsonSerializerOptions ReplayJson =
         new(GameReport.Json) { WriteIndented = true };

      /// <summary>The table and its players, read from TablesMgr.</summary>
      private static async Task<(GameTable? table, List<GamePlayer> players)> ReadTableAsync(
         AuthManagerFactory auth, ILoggerFactory loggerFactory, string server, string tableUid)
      {
         LocalAuthManager manager = auth.Get(server);
         manager.ServerUrl = ServerConfigMode.FromMode(server).UsersMgrUrl;
         // The InvalidOperationException thrown here is caught in RunAsync and reported as a read
         // failure with exit code 1.
         if (!manager.CheckAuthenticated())
            throw new InvalidOperationException(
               $"not signed in to {server}: run `botrun {ProjectLoader.AuthCommand(server)}`.");

         // A private container is built only for these two reads, with the signed-in manager
         // registered as ILogin and the TablesMgr client pointed at the selected server.
         ServiceCollection services = new();
         services.AddSingleton(loggerFactory);
         services.AddLogging();
         services.AddSingleton<ILogin>(manager);
         services.AddTablesMgrClient(ServerConfigMode.FromMode(server).TablesMgrUrl);

         // The provider and the client it created are disposed asynchronously when this method
         // returns, after both reads have finished.
         await using ServiceProvider provider = services.BuildServiceProvider();
         ITablesMgrApi api = provider.GetRequiredService<ITablesMgrApi>();

         GameTable? table = await api.GetTable(tableUid);
         // Players are fetched only when the table exists, and a null reply becomes an empty list,
         // so callers never receive null players.
         List<GamePlayer> players = table == null ? new List<GamePlayer>()
            : await api.GetTablePlayers(tableUid) ?? new List<GamePlayer>();
         return (table, players);
      }

      /// <summary>The table's stored turns as rulebook input plus a sender
      /// check: every stored turn's sender must be one of the table's
      /// players, or the replay has nobody to move it.</summary>
      internal static (List<IValidTurn> turns, string? problem) StoredTurns(GameTable table, List<GamePlayer> players)
      {
         // Maps each player uid to the seat uid derived from that player's Index; duplicate player
         // uids would make ToDictionary throw.
         Dictionary<string, string> seatOf = players.ToDictionary(p => p.Uid, p => SavedProjectRunner.SeatUid(p.Index));
         // Only the first stray sender is reported, by its TurnIndex, and the turn list returned
         // with the problem is empty.
         GameTurn? stray = table.GameState.Turns.FirstOrDefault(t => !seatOf.ContainsKey(t.PlayerUid));
         if (stray != null)
            return (new List<IValidTurn>(), $"turn {stray.TurnIndex} was sent by '{stray.PlayerUid}', who is not among the table's {players.Count} player(s).");

         // Turns are sorted by TurnIndex, a null payload becomes "", the sender is replaced by its
         // seat uid, and a Timestamp of 0 or less becomes null; otherwise it is read as Unix
         // milliseconds in UTC, so 1000 means one second after the epoch.
         List<IValidTurn> turns = table.GameState.Turns
            .OrderBy(t => t.TurnIndex)
            .Select(t => (IValidTurn)new ValidTurn(
               t.Payload ?? "", t.TurnIndex, "", seatOf[t.PlayerUid], t.Type,
               t.Timestamp > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(t.Timestamp).UtcDateTime : null))
            .ToList();
         return (turns, null);
      }

      /// <summary>One card, located before and after the turn.</summary>
      internal sealed record CardChange(string Card, string? From, string? To, bool? FaceUp)
      {
         public override string ToString()
         {
            // Equal From and To means only the face changed, giving "at 0.1.2 hand"; a card that
            // appeared shows "? → 0.1.2 hand" and a removed one "0.1.2 hand → gone".
            string moved = From == To ? "at " + To : (From ?? "?") + " → " + (To ?? "gone");
            // A null FaceUp means the face did not change or the card left the board, so no suffix
            // is printed.
            string face = FaceUp switch { true => " (face up)", false => " (face down)", null => "" };
            return Card + " " + moved + face;
         }
      }

      /// <summary>One applied turn of the replayed game.</summary>
      internal sealed record ReplayedTurn(
         int Index,
         string Author,
         string? Phase,
         int? Seat,
         List<CardChange> Moves,
         Dictionary<string, string> Labels,
         List<string>? Candidates);

      /// <summary>The replay as a report file.</summary>
      internal sealed record ReplayFile(
         string Table,
         string Name,
         string Project,
         string Playfield,
         int Seed,
         int Players,
         List<ReplayedTurn> Turns,
         string? Winner,
         string? Reason,
         IReadOnlyDictionary<int, double>? Scores,
         string? Disagreement,
         List<string> Claims);

      /// <summary>Card guid → (where, face up, display name) of every card on
      /// the engine's board, where being its container's address and type.</summary>
      private static class Board
      {
         public static Dictionary<string, (string Where, bool FaceUp, string Name)> Of(
            lanrovel.plugins.models.StateV2 state)
         {
            Dictionary<string, (string Where, bool FaceUp, string Name)> cards = new();
            // A null state yields an empty map, and containers or cards without an address or guid
            // are skipped.
            foreach (lanrovel.plugins.models.ContainerDto container in state?.Containers
               ?? new List<lanrovel.plugins.models.ContainerDto>())
            {
               if (container?.Address == null) continue;
               // The location reads "site.group.sequence kind", preferring the subtype, so address
               // 0,1,2 with subtype "hand" gives "0.1.2 hand".
               string where = $"{container.Address.SiteIndex}.{container.Address.GroupIndex}.{container.Address.SequenceIndex} "
                  + (string.IsNullOrEmpty(container.ContainerSubType) ? container.ContainerType : container.ContainerSubType);
               foreach (lanrovel.plugins.models.Card card in container.Cards ?? new List<lanrovel.plugins.models.Card>())
               {
                  if (card == null || string.IsNullOrEmpty(card.CardGuid)) continue;
                  // If a guid appears in two containers, the later container overwrites the
                  // earlier one; the display name falls back to the guid.
                  cards[card.CardGuid] = (where, card.IsFaceUp, string.IsNullOrEmpty(card.DisplayName) ? card.CardGuid : card.DisplayName);
               }
            }
            return cards;
         }

         /// <summary>
         /// Compares two Of snapshots by guid: new cards get From null with their current face,
         /// moved or flipped cards get FaceUp only when the face changed, and removed cards are
         /// listed after all the others with To and FaceUp null.
         /// </summary>
         public static List<CardChange> Changes(
            Dictionary<string, (string Where, bool FaceUp, string Name)> before,
            Dictionary<string, (string Where, bool FaceUp, string Name)> after)
         {
            List<CardChange> changes = new();
            foreach ((string guid, (string where, bool faceUp, string name)) in after)
            {
               if (!before.TryGetValue(guid, out (string Where, bool FaceUp, string Name) was))
               {
                  changes.Add(new CardChange(name, null, where, faceUp));
                  continue;
               }
               // A card whose location and face are both unchanged produces no entry, so an idle
               // turn yields an empty list.
               if (was.Where != where || was.FaceUp != faceUp)
                  changes.Add(new CardChange(name, was.Where, where, was.FaceUp != faceUp ? faceUp : null));
            }
            foreach ((string guid, (string where, bool faceUp, string name)) in before)
               if (!after.ContainsKey(guid))
                  changes.Add(new CardChange(name, where, null, null));
            return changes;
         }
      }

      private static string Describe(ReplayedTurn t)
      {
         // Seat 0 or a missing seat prints as "no seat", matching the candidate query, which only
         // runs for a seat above 0.
         string seat = t.Seat.HasValue && t.Seat.Value > 0 ? $"seat {t.Seat}" : "no seat";
         string phase = string.IsNullOrEmpty(t.Phase) ? "" : " [" + t.Phase + "]";
         string moves = t.Moves.Count == 0 ? "no card moved" : string.Join("; ", t.Moves.Select(m => m.ToString()));
         string labels = t.Labels.Count == 0 ? "" : "  labels: " + string.Join(", ", t.Labels.Select(l => l.Key + "=" + l.Value));
         // Candidates is null when --candidates was off, so nothing is printed; an empty list
         // prints "offered 0".
         string cands = t.Candidates == null ? "" : $"  offered {t.Candidates.Count}";
         // The turn index is right-aligned to three characters so that the rows line up.
         return $"  turn {t.Index,3} {seat}{phase}: {moves}{labels}{cands}";
      }

      /// <summary>
      /// Wires the table argument and the three options into the command; the handler stores
      /// RunAsync's result as the process exit code.
      /// </summary>
      public static Command Create(ProjectLoader loader, AuthManagerFactory auth, ILoggerFactory loggerFactory, TextWriter report)
      {
         Argument<string> table = new("table", "The table's uid (table-…).");

         // The server defaults to "prod", and RunAsync checks it against ProjectLoader.Servers
         // because the option itself accepts any string.
         Option<string> server = new("--server", () => "prod",
            "Where the table and its project are read from: " + string.Join(" or ", ProjectLoader.Servers) + " (the cloud is prod).");

         Option<bool> candidates = new("--candidates",
            "Also list, before each turn, the moves the engine's advisors offer the seat to move. Asks the plugins, so it is off by default.");

         Option<FileInfo> output = new("--out", "Write the replay (table, every turn, the verdict) as JSON to this file.");

         Command replay = new("replay", "Replay a game that is over from the turns TablesMgr stored, and report what each turn did (read only).")
         {
            table,
            server,
            candidates,
            output
         };

         replay.SetHandler(async context => context.ExitCode = await RunAsync(loader, auth, loggerFactory, report,
            context.ParseResult.GetValueForArgument(table),
            Program.Required(context, server),
            Program.Required(context, candidates),
            Program.Optional(context, output)));

         return replay;
      }

      private static async Task<int> RunAsync(ProjectLoader loader, AuthManagerFactory auth, ILoggerFactory loggerFactory, TextWriter report,
         string tableUid, string server, bool withCandidates, FileInfo? output)
      {
         // An unknown server fails with exit code 2 before any network call is made.
         if (!ProjectLoader.Servers.Contains(server))
            return Program.Fail("--server must be " + string.Join(" or ", ProjectLoader.Servers) + ".", 2);

         (GameTable? table, List<GamePlayer> players) read;
         try
         {
            read = await ReadTableAsync(auth, loggerFactory, server, tableUid);
         }
         catch (Exception e) when (e is ApiException or HttpRequestException or InvalidOperationException)
         {
            return Program.Fail($"Could not read table {tableUid}: {e.Message}", 1);
         }
         if (read.table == null)
            return Program.Fail($"table {tableUid} not found on {server}.", 1);
         // Only the statuses "ended" and "cancelled" count as over.
         if (read.table.Status != "ended" && read.table.Status != "cancelled")
            return Program.Fail($"table {tableUid} is still {read.table.Status}: only a game that is over can be replayed.", 1);
         if (read.table.GameState.Turns.Count == 0)
            return Program.Fail($"table {tableUid} has no recorded turns.", 1);

         (List<IValidTurn> turns, string? problem) = StoredTurns(read.table, read.players);
         if (problem != null)
            return Program.Fail(problem, 1);

         // The seed is narrowed to int for StartReplayAsync and the JSON file, while the header
         // line prints the stored value as it is.
         int seed = (int)read.table.Seed;

         report.WriteLine($"Table {tableUid}: '{read.table.Name}', {read.table.Status}, seed {read.table.Seed}, {read.table.NbPlayers} players, {turns.Count} turn(s)");
         foreach (GamePlayer p in read.players.OrderBy(p => p.Index))
            report.WriteLine($"  p{p.Index}: {p.Username}, {read.table.GameState.Turns.Count(t => t.PlayerUid == p.Uid)} turn(s) sent");
         // This flags games where all turns share one sender, so each move replays under that one
         // seat.
         if (read.table.NbPlayers > 1 && read.table.GameState.Turns.Select(t => t.PlayerUid).Distinct().Count() == 1)
            report.WriteLine("  note: every turn was sent by one player (as `botrun table` stores a bot game): every move replays as that seat's own.");

         // The playfield uid is preferred over its name, and when both are empty null is passed to
         // the loader.
         string playfield = !string.IsNullOrEmpty(read.table.PlayfieldUid) ? read.table.PlayfieldUid : read.table.PlayfieldName;
         SavedProjectRunner runner;
         try
         {
            runner = await loader.LoadAsync(server, null, read.table.GameUid,
               string.IsNullOrEmpty(playfield) ? null : playfield);
         }
         catch (Exception e) when (ProjectLoader.IsLoadFailure(e))
         {
            return Program.Fail($"Could not load the table's project {read.table.GameUid}: {e.Message}", 1);
         }

         // The runner is disposed asynchronously on every return path inside this block, including
         // each failure.
         await using (runner)
         {
            // A seat-count mismatch stops the command before the engine starts.
            if (runner.Project.Seats != read.table.NbPlayers)
               return Program.Fail($"the table has {read.table.NbPlayers} players, the playfield '{playfield}' has {runner.Project.Seats} seats.", 1);
            report.WriteLine($"Playfield {runner.Project.PlayfieldEnvelopeId}, {runner.Project.Seats} seats");

            SimulationEngine sim = await runner.StartReplayAsync(seed);
            IRuleEngine engine = sim.Engine;

            List<ReplayedTurn> replayed = new(turns.Count);
            // The initial board and label snapshots serve as the baseline for the first turn's
            // diff.
            Dictionary<string, (string Where, bool FaceUp, string Name)> before = Board.Of(engine.REng_GetState());
            // The labels are copied so that later comparisons see their previous values rather
            // than the live dictionary the sink keeps updating.
            Dictionary<string, string> labels = new(sim.Sink.Labels);
            for (int i = 0; i < turns.Count; i++)
            {
               // The FSM snapshot is taken before the turn is applied, so the row's Phase and Seat
               // describe the state in which the turn was played.
               HeadlessFsmSnapshot? seated = sim.Sink.CurrentFsm;
               List<string>? offered = withCandidates && seated is { Player: > 0 } fsm
                  ? engine.RequestAutoplayCandidates(fsm.Player).Select(a => a.ToString() ?? "").ToList()
                  : null;

               StoredTurnStep outcome;
               // Any exception while applying a turn stops the replay and reports how many turns
               // succeeded before it.
               try { outcome = sim.ApplyStoredTurn(turns[i]); }
               catch (Exception e)
               {
                  return Program.Fail($"turn {turns[i].TurnIndex}: applying it threw ({e.GetType().Name}: {e.Message}) — {i} turn(s) replayed before it.", 1);
               }
               if (outcome != StoredTurnStep.Applied)
               {
                  string where = $"turn {turns[i].TurnIndex}: ";
                  // Any outcome other than HardReset or Diverged falls to the last branch, which
                  // reads as an out-of-order turn index.
                  string why = outcome switch
                  {
                     StoredTurnStep.HardReset => "a reset, playfield-change or table-switch marker: replaying across one is not supported.",
                     StoredTurnStep.Diverged => "the engine's history diverged from the stored turns — the replay stops here.",
                     _ => "not the next turn: the stored turns are not numbered 0, 1, 2…"
                  };
                  return Program.Fail(where + why, 1);
               }

               Dictionary<string, (string Where, bool FaceUp, string Name)> after = Board.Of(engine.REng_GetState());
               // Only new keys and changed values are kept, and removed keys are not reported; for
               // example, {phase:A} followed by {phase:B, x:1} gives {phase:B, x:1}.
               Dictionary<string, string> changedLabels = sim.Sink.Labels.Where(l => !labels.TryGetValue(l.Key, out string? was) || was != l.Value).ToDictionary(l => l.Key, l => l.Value);
               labels = new Dictionary<string, string>(sim.Sink.Labels);

               // Author is the PlayerUid carried by the IValidTurn that StoredTurns built, not
               // necessarily the uid stored on the table.
               ReplayedTurn row = new(turns[i].TurnIndex, turns[i].PlayerUid, seated?.Phase, seated?.Player,
                  Board.Changes(before, after), changedLabels, offered);
               // The after-snapshot becomes the next turn's baseline, so each diff covers exactly
               // one turn.
               before = after;
               replayed.Add(row);
               report.WriteLine(Describe(row));
            }

            // The verdict is read once, after the last stored turn, from the plugins' public
            // states.
            GameVerdict verdict = GameVerdicts.Read(engine.REng_GetPluginPublicStates());
            // A disagreement takes precedence, then an outcome whose reason falls back to the
            // winner kind, with scores sorted by seat and formatted invariantly as "p1:3.5";
            // otherwise "no verdict" is printed with any claims appended.
            string line = verdict.Disagreement != null ? "RULES DISAGREE: " + verdict.Disagreement
               : verdict.Outcome is GameOutcome outcome2
                  ? outcome2.WinnerToken + " (" + (outcome2.Reason.Length > 0 ? outcome2.Reason : outcome2.WinnerKind) + "), scores "
                    + string.Join(" ", outcome2.Scores.OrderBy(s => s.Key).Select(s => $"p{s.Key}:{s.Value.ToString(CultureInfo.InvariantCulture)}"))
                  : "no verdict: the game did not end after the last stored turn" + (verdict.Claims.Count > 0 ? " — " + string.Join("; ", verdict.Claims) : "");
            report.WriteLine();
            report.WriteLine($"Replayed {replayed.Count}/{turns.Count} turn(s): {line}");

            if (output != null)
            {
               // The file repeats the table's data, every replayed row and the verdict's parts,
               // and Claims is copied into a list.
               ReplayFile file = new(tableUid, read.table.Name, read.table.GameUid, runner.Project.PlayfieldEnvelopeId,
                  seed, read.table.NbPlayers, replayed, verdict.Outcome?.WinnerToken,
                  verdict.Outcome?.Reason, verdict.Outcome?.Scores, verdict.Disagreement, verdict.Claims.ToList());
               // A failed write ends with exit code 2, even though the replay itself completed.
               try { await File.WriteAllTextAsync(output.FullName, JsonSerializer.Serialize(file, ReplayJson)); }
               catch (Exception e) when (e is IOException or UnauthorizedAccessException)
               { return Program.Fail($"Cannot write --out '{output.FullName}': {e.Message}", 2); }
               report.WriteLine("Wrote " + output.FullName);
            }

            // The exit code is 0 only when the verdict has an outcome; a fully replayed game
            // without one still returns 1.
            return verdict.Outcome == null ? 1 : 0;
         }
      }
   }
}
