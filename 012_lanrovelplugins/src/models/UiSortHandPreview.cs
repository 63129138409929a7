/*
 * Pairs a plugin name with a list of card guids; both must be set when the object is created.
 */
using lanrovel.plugins.models;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lanrovel.plugins.models
{
    public class UiSortHandPreview
    {
        public required string PluginName { get; set; }        
        public required List<string> CardGuids { get; set; }
    }
}
