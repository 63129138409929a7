namespace DORROVAN.Shared.Data;

/// <summary>
/// Kind of one seat in a lobby roster. Host and Joined are human; Reserved
/// and ReservedBot hold a name for someone coming; Bot is live autoplay;
/// Open is free for anyone; Forfeited and Replaced are a departed human's ghost
/// (frozen, or taken over by autoplay per the host's policy); Away is an
/// invited seat a bot holds until its human arrives. The *Bot
/// kinds resume autoplay where DORROVANGameHost already runs the bot path; a
/// Reserved* seat falls to autoplay when its game starts so play never halts
/// on a phantom wait.
/// </summary>
public enum LobbySeatKind
{
    /// <summary>
    /// Host and Joined are the human kinds. Open is the only free seat.
    /// </summary>
    Host,
    Joined,
    Reserved,
    ReservedBot,
    Bot,
    Open,
    Away,
    Replaced,
    Forfeited
}
