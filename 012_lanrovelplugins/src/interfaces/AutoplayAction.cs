using lanrovel.plugins.models;
using System;
using System.Collections.Generic;

namespace lanrovel.plugins.interfaces;

/// <summary>
/// One action the host can execute for autoplay: a card move, a button click or a
/// plugin manipulation.
/// </summary>
[Serializable]
public sealed class AutoplayAction
{
    public enum ActionKind
    {
        PlayCard = 0,
        ClickButton = 1,
        RunManipulation = 2,
    }

    /// <summary>
    /// Kind decides which of the fields below the host reads; fields for other kinds keep their
    /// defaults.
    /// </summary>
    public ActionKind Kind { get; set; }

    /// <summary>The move to play. Used for PlayCard.</summary>
    public Move? Move { get; set; }

    /// <summary>Button coordinates. Used for ClickButton.</summary>
    public int ButtonContainerIndex { get; set; }
    public int ButtonGroupIndex { get; set; }
    public int ButtonSequenceIndex { get; set; }

    /// <summary>Manipulation function, arguments and context. Used for RunManipulation.</summary>
    public string FunctionUid { get; set; } = "";
    public Dictionary<string, string> ManipulationArgs { get; set; } = new();
    public string ManipulationContext { get; set; } = "";

    /// <summary>
    /// This value is only a tag for tracing, and the factories leave it null unless one is passed.
    /// </summary>
    public string? DebugTag { get; set; }

    public static AutoplayAction MakePlayCard(Move move, string? debugTag = null)
        => new() { Kind = ActionKind.PlayCard, Move = move, DebugTag = debugTag };

    /// <summary>
    /// The sequence index defaults to 0, so a button needs only its container and group.
    /// </summary>
    public static AutoplayAction MakeClickButton(int containerIndex, int groupIndex, int sequenceIndex = 0, string? debugTag = null)
        => new()
        {
            Kind = ActionKind.ClickButton,
            ButtonContainerIndex = containerIndex,
            ButtonGroupIndex = groupIndex,
            ButtonSequenceIndex = sequenceIndex,
            DebugTag = debugTag,
        };

    /// <summary>
    /// The args dictionary is stored as given, so later changes to it by the caller show up in this
    /// action.
    /// </summary>
    public static AutoplayAction MakeRunManipulation(string functionUid, Dictionary<string, string> args, string context, string? debugTag = null)
        => new()
        {
            Kind = ActionKind.RunManipulation,
            FunctionUid = functionUid,
            ManipulationArgs = args,
            ManipulationContext = context,
            DebugTag = debugTag,
        };

    /// <summary>Builds the manipulation command for a RunManipulation action.</summary>
    public ManipulationCommand ToManipulationCommand(string userId, string commandGuid)
    {
        // Each entry is copied into a new ActionParameters, so the command does not share this
        // action's dictionary.
        ActionParameters parameters = new();
        foreach ((string key, string value) in ManipulationArgs)
        {
            // The indexer overwrites a value that has the same key rather than throwing on a
            // duplicate.
            parameters.Args[key] = value;
        }

        return new ManipulationCommand
        {
            FunctionUID = FunctionUid,
            Context = ManipulationContext,
            Parameters = parameters,
            UserID = userId,
            CommandGuid = commandGuid,
        };
    }
}
