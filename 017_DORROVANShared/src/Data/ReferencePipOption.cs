/*
 * Holds a block's id, name and preview image string, plus width and height values, as plain
 * settable properties.
 */
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
#nullable enable
    public class ReferencePipOption
    {
        /// <summary>
        /// The string properties start as empty strings, not null.
        /// </summary>
        public string BlockId { get; set; } = string.Empty;
        public string BlockName { get; set; } = string.Empty;
        public string PreviewImageDataUrl { get; set; } = string.Empty;
        public float WidthMm { get; set; }
        public float HeightMm { get; set; }
    }

}
