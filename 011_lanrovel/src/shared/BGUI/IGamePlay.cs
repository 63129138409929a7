using lanrovel.plugins.models;

namespace lanrovel.shared.BGUI;

/// <summary>
/// Player input and moves: clicks, drags, buttons, hints, dialogs and the move and manipulation
/// submits.
/// </summary>
public interface IGamePlay
{
    Task SendWidgetOp(string widgetId, string op, string paramsJson, long clientTimestamp);
    Task Click(Move move);
    Task<bool> DoubleClick(Move move);
    DragResultV2 Drag(List<Card> cards, CardLocation source);
    /// <summary>
    /// Both forms take the same container, group and sequence address that UIUpdate uses.
    /// </summary>
    void ButtonClick(int containerIndex, int groupIndex, int sequenceIndex);
    Task ButtonClickAsync(int containerIndex, int groupIndex, int sequenceIndex);
    Task<bool> HintAsync(int seat, int direction);
    Task DialogResultAsync(string dialogId, Dictionary<string, string> selections);
    /// <summary>
    /// The address is the same triple that UIUpdate.LabelCacheKey turns into a label's cache key.
    /// </summary>
    void SetLabelValue(int containerIndex, int groupIndex, int sequenceIndex, string text);
    bool AutoPlay();
    void UpdateConstraints();
    Task<SendPlayResponse> DoAction(int turnIndex, GameActionDTO gameAction);
    Task<bool> DoMove(Move move);
    Task<bool> DoFreeMove(Move move);
    Task<bool> SubmitMutate(Mutate mutate);
    Task<bool> DoManipulation(ManipulationCommand manipulationCommand);
    Task<Move> BuildClickMove(ManipulationCommand command);
}
