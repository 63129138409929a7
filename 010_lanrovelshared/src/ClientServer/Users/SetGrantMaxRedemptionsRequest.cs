/*
 * Request body carrying a grant's max_redemptions limit; MaxRedemptions defaults to zero.
 */
namespace lanrovel.shared.ClientServer.Users
{
  public class SetGrantMaxRedemptionsRequest
  {
    [Newtonsoft.Json.JsonPropertyAttribute("max_redemptions", Order = 1)]
    public int MaxRedemptions { get; set; }
  }
}
