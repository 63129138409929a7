/*
 * Reports changes per catalog: a string-keyed dictionary holds, for each entry, a deleted flag,
 * updated AssetInfo records and removed asset strings; the REST subclass carries its catalog uid
 * inside the record instead.
 */
using System.ComponentModel.DataAnnotations;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.shared.CatalogsMgr
{

  public class ChangedAssetsResponse
  {
    public Dictionary<string, CatalogChangedAssets> ChangedAssets { get; set; } = new Dictionary<string, CatalogChangedAssets>();
  }

  public class CatalogChangedAssets
  {
    public bool IsDeleted { get; set; }

    public List<AssetInfo> UpdatedAssets { get; set; } = new List<AssetInfo>();

    public List<string> DeletedAssets { get; set; } = new List<string>();
  }

  public class RestCatalogChangedAssets : CatalogChangedAssets
  {
    public string CatalogUid { get; set; } = "";
  }
}
