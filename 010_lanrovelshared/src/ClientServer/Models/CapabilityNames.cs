namespace lanrovel.shared.ClientServer.Models
{
  public static class CapabilityNames
  {
    // Activation is always client driven. The same activation package may also
    // be processed server-side through another control plane, for example an
    // autoplay bot joining without the browser using POST /latest/cs/lots/join.
    // The server drives that non-browser seat between DORROVAN stages through POST
    // /latest/cs/lots/join/progress (CsLotsJoinProgressRequest) — a second
    // external driver alongside the lot loop.
    public const string ClientActivated = "client_activated";

    // This lot accepts joins only through the creator-controlled admin route
    // POST /lots/{lot_uid}/admin/join (CapabilityNames.CreatorControlledJoins):
    // a lot-session holder with a client-activated capability asks the
    // clientServer to admin-join the lot's current seated members. Not
    // player-accessible, and there is no constructor join path for this
    // capability (latest_commands.md §15.8).
    public const string CreatorControlledJoins = "creator_controlled_joins";

    // The lot is anonymous-hosted (authmethod "anon"): its creator's account and
    // its players live on another instance, and this (second-declared) location
    // is the lot's HOME. Never client-activated — anonymous lots join through a
    // progressive location arrangement (latest_commands.md §15.9), whose standin
    // location envelope forwards the join and serves play. The lot feed's media
    // manifest (CsLotsGetMediaManifestResponse.AnonymousHosted) carries this same
    // fact back to clients, so a client renders a lot's anonymity without parsing
    // a capability label.
    public const string AnonymousHosted = "anonymous_hosted";

    /// <summary>
    /// Lists only ClientActivated. The other two capability names are left out of All.
    /// </summary>
    public static readonly string[] All = new string[]
    {
      ClientActivated,
    };
  }
}
