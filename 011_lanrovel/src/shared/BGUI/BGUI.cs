/*
 * Declares the callback signatures for turn, table, recovery and game-state notifications, plus
 * fixed string labels for recovery phases. Two delegates return Task so their subscribers can do
 * awaitable asynchronous work; every other one returns void.
 */
using lanrovel.client.FSM;
using lanrovel.shared.ClientServer.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace lanrovel.shared.BGUI
{
	public delegate void TurnSubmittedHandler(
	int turnIndex,
	string payload,
	string playerUid
	);

	public delegate void TableGoneDetectedHandler(
		TableGoneReason reason,
		string detail);
	public delegate void PlayfieldVersionDetectedHandler(lanrovel.plugins.models.PlayfieldVersionMove marker,
		int markerTurnIndex,
		List<lanrovel.plugins.models.Rule_Engine_GameTurn> gameTurns);
	public delegate void SwitchTableDetectedHandler(
		lanrovel.plugins.models.SwitchTableMove instruction, int turnIndex);
	/// <summary>
	/// These are const strings, so their values are copied into any assembly that uses them, and
	/// changing one means rebuilding those callers too.
	/// </summary>
	public static class RecoveryPhases
	{
		public const string TurnRejected = "turn-rejected";
		public const string SendFailed = "send-failed";
		public const string TurnTooLarge = "turn-too-large";
		public const string Path1Declined = "path1-declined";
		public const string Path1Resubmitting = "path1-resubmitting";
		public const string Path1Accepted = "path1-accepted";
		public const string Path1Cancelled = "path1-cancelled";
		public const string Path1RejectedAgain = "path1-rejected-again";
		public const string ResyncRequested = "resync-requested";
		public const string ResyncRequestFailed = "resync-request-failed";
		public const string DivergenceDetected = "divergence-detected";
		public const string ReplayRebuildStarted = "replay-rebuild-started";
		public const string ReplayRebuildFinished = "replay-rebuild-finished";
		public const string RecoveryStarted = "recovery-started";
		public const string RecoveryEnded = "recovery-ended";
	}
	/// <summary>
	/// The phase parameter is a plain string, so the compiler does not tie it to the RecoveryPhases
	/// values, and any text is accepted.
	/// </summary>
	public delegate void RecoveryActivityHandler(bool active, string phase, string detail);

	public delegate void TableSwapDetectedHandler(
	string previousTableUid,
	string nextTableUid,
	string playerUid);
	public delegate void ShowPlayersHandler(
		ITableInfo table,
		List<GamePlayer> players);
	/// <summary>
	/// If several subscribers are attached and the delegate is invoked directly, only the last
	/// subscriber's Task comes back, so the earlier ones are not awaited.
	/// </summary>
	public delegate Task TableActivationHandler(List<IValidTurn> gameTurns);

	// EnterStateHandler, CliCliHandler and PlayersChangedHandler are lanrovel.client.FSM's; the
	// engine's GameEnded carries no table, unlike the FSM's.
	public delegate Task GameEndedHandler();
	public delegate void ItIsYourTurnHandler(lanrovel.plugins.models.PlayerLegalActionsDTO legalActions, int turnIndex);
	public delegate void GameTurnsUpdatedHandler(List<lanrovel.plugins.models.Rule_Engine_GameTurn> gameTurns);
	public delegate void GameActionAcceptedHandler(lanrovel.plugins.models.GameActionDTO action, string playerUid, int turnIndex);
	/// <summary>
	/// The legal actions arrive as IReadOnlyList, which gives handlers no mutating interface,
	/// unlike the List passed by GameTurnsUpdatedHandler.
	/// </summary>
	public delegate void GameStateUpdatedHandler(lanrovel.plugins.models.StateV2 state, int turnIndex,
		IReadOnlyList<lanrovel.plugins.models.PlayerLegalActionsDTO> allPlayersLegalActions);
}
