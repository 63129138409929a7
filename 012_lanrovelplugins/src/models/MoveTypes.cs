namespace lanrovel.plugins.models;

/// <summary>
/// Members are numbered by position; inserting or reordering shifts every later value and breaks
/// persisted or replayed turns.
/// </summary>
public enum MoveTypes
{
  SeedChosen,
  UserCardMove_Legacy,
  OtherPlayerMove,
  AutoPlayCardMove,
  DistributeCardMove,
  UserCardMoveDoubleClick,
  UserPassTurn,
  UserCardMove,
  ReorderCards,
  Manipulation,
  Mutate,
  PlayTurn,

  // Stage-I grid moves (IExecutableMoveV2, per the in-code handoff that named
  // this exact shape): instantiation is an ordinary ExecuteMove — locally,
  // for the surfacing member, on a Local-lane seq (9e-γ); no standing via the
  // app, no notNextMove escape hatch, no mirrored reconciler entries.
  InstantiateGridCell,
  /// <summary>
  /// New move types go after SwitchTable, never between existing members.
  /// </summary>
  AddComponent,
  SetZonePlugins,
  GameReset,
  SettingsTurn,
  /// <summary>
  /// Listed before the Stage-II moves, so PlayfieldVersion and SwitchTable depend on this position.
  /// </summary>
  WidgetOp, // in-form widget mutation (button press, counter step): backend applies plugin-defined move so every member sees the same state change; persisted and replayed like any turn

  // Stage-II whole-playfield re-seed (9d.2): the payload carries the new group
  // layout + optional per-container schema edits; the Hub runs
  // RuleEngine.applyPlayfieldVersion to bump contentVersion and re-baseline
  // canvas/score state. Sent by onContentUpdated so the field's members see a
  // Playing → Loading → Playing re-arm (rider-6 playfieldVersion wire).
  PlayfieldVersion,

  // Stage-II in-game table switch (7d): the acting member's chosen table
  // replaces the shared canvas-state table wholesale — Field-Kit, every sid,
  // gridSource, groupFilter, schema. Deliberately NOT PlayfieldVersion: re-seed
  // keeps the field and merges per container; a switch is a wholesale
  // own-canvas swap (DESIGN.md §7d Table strip, §9.9). Tables must not overlap
  // (7d piece 12); per-table dividers resolve against the arriving layout (12c)
  // and players never migrate. Host-autonomous: Hub handles locally, broadcasts
  // to the field. Lane → close-to-action (the switcher need not be on the move).
  SwitchTable,

  // Other names the rule engine and the designer use. An alias names the same value as the
  // member it follows; the rest are new values, appended in this order.
  Seed = SeedChosen,
  SeedValue = SeedChosen,
  AddComponentMove = AddComponent,
  Setting = SettingsTurn,
  MultiStepSubmit = PlayTurn,
  PassTurn = UserPassTurn,
  Autoplay = AutoPlayCardMove,
  DistributeCards = DistributeCardMove,
  Deal = DistributeCardMove,
  DEAL = DistributeCardMove,
  MOVETYPE_USER = UserCardMove,
  MOVETYPE_OTHER = OtherPlayerMove,
  MOVETYPE_AUTO = AutoPlayCardMove,
  MOVETYPE_DEAL = DistributeCardMove,
  MOVETYPE_DBLCLICK = UserCardMoveDoubleClick,
  Shuffle = SwitchTable + 1,
  SHUFFLE = Shuffle,
  SetupTable,
  SortBoardLocations,
  MoveCardAction,
  MultiAction,
  CustomAction,
  GameStart,
  GameOver,
  AutoComplete,
  AutoCompleteFromPile,
  MoveCardsFromPileToPile,
  FlipCard,
  AssignToComponent,
  Extended,
  ExecuteRule,
  Core,
  UpdateBoardState,
  Transfer,
  GRAB,
  ACTION_CLIENT,
  USER_CARDPOSITIONALVALUECHANGE,
  USER_CARDPOSITIONVALUECHANGE,
  USER_CARDSPILEPOSITIONVALUECHANGE,
  RevealForGroup,
  LookAtTopCard,
  RevealCard,
  ViewFace,
  Counter,
  ScriptedPluginAction
}
