/*
 * Request body naming the new owner by uid and username, serialized as new_owner_uid then
 * new_owner_username; both default to empty strings.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr
{

  public class CatalogTransferOwnershipRequest
  {

    [JsonProperty("new_owner_uid", Order = 1)]
    public string NewOwnerUid { get; set; } = "";

    [JsonProperty("new_owner_username", Order = 2)]
    public string NewOwnerUsername { get; set; } = "";
  }
}
