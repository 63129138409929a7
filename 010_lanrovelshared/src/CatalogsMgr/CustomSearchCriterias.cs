/*
 * Search request bodies, one subclass of CatalogSearchCriteria per catalog type, each adding its
 * own snake_case JSON filters; SetStashRequest is a separate single-flag body.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr
{
  // Specific search criteria classes for each catalog type

  public class GameCardsSearchCriteria : CatalogSearchCriteria
  {
  }

  public class GameEngineSearchCriteria : CatalogSearchCriteria
  {
    /// <summary>
    /// Each subclass numbers its own properties from Order 9, so Newtonsoft writes them after any
    /// inherited properties with lower Order values.
    /// </summary>
    [JsonProperty("minimum_players", Order = 9)]
    public int? MinimumPlayers { get; set; }

    /// <summary>
    /// Nullable, so a JSON body without maximum_players or minimum_players leaves the filter null
    /// rather than 0; GameProjectSearchCriteria repeats the same pair.
    /// </summary>
    [JsonProperty("maximum_players", Order = 10)]
    public int? MaximumPlayers { get; set; }
  }

  public class GameProjectSearchCriteria : CatalogSearchCriteria
  {
    [JsonProperty("minimum_players", Order = 9)]
    public int? MinimumPlayers { get; set; }

    [JsonProperty("maximum_players", Order = 10)]
    public int? MaximumPlayers { get; set; }

    [JsonProperty("rule_engine_uid", Order = 11)]
    public string? RuleEngineUid { get; set; }
  }

  public class ImageCollectionSearchCriteria : CatalogSearchCriteria
  {
    [JsonProperty("project_uid", Order = 9)]
    public string? ProjectUid { get; set; }
  }

  public class RulePluginSearchCriteria : CatalogSearchCriteria
  {
    [JsonProperty("rule_type", Order = 9)]
    public string? RuleType { get; set; }

    [JsonProperty("api_version", Order = 10)]
    public int? ApiVersion { get; set; }

    [JsonProperty("plugin_name", Order = 11)]
    public string? PluginName { get; set; }
  }

  /// <summary>
  /// Unlike the criteria it has no JsonProperty name, so the JSON name of Stashed comes from the
  /// serializer settings; an omitted value deserializes as false.
  /// </summary>
  public class SetStashRequest
  {
    public bool Stashed { get; set; }
  }

  public class UserDataSearchCriteria : CatalogSearchCriteria
  {
    [JsonProperty("user_uid", Order = 9)]
    public string? UserUid { get; set; }
  }

  public class WidgetSearchCriteria : CatalogSearchCriteria
  {
    [JsonProperty("project_uid", Order = 9)]
    public string? ProjectUid { get; set; }
  }
}
