using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// One entry of the templates index: the template's id and names, the files of its folder
        /// (relative to it) and the project asset it was taken from.
        /// </summary>
        internal sealed partial class TemplateRow
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string TemplateUid { get; set; }
            public string RootEnvelope { get; set; }
            public List<string> Files { get; set; } = new List<string>();
            public string SourceProjectUid { get; set; }
            public string SourceAssetPath { get; set; }
            public string CreatedBy { get; set; }
        }
    }
}
