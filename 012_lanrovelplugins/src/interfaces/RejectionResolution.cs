namespace lanrovel.plugins.interfaces;

/// <summary>
/// A member's terminal answer to a <c>Rejected</c> frame. Inbound from the
/// client over the server's internal Q1 endpoint; drives the Q3 "stuck"
/// timer's leg-down branches.
/// </summary>
public enum RejectionResolution
{
  /// <summary>Turn.Fix — client resubmitted; the server processes the new
  /// turn under its original envelope seq (AD-16 account).</summary>
  Resubmit,

  /// <summary>Turn.Drop — client surrendered; no turn processes, queued
  /// frames release.</summary>
  Drop,

  /// <summary>Turn.EndAnyway — the client's echo-based rule died; it asks
  /// for a drop turn flagged to the transform plugins.</summary>
  DropWithEffects
}
