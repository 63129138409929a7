using System;
using System.Linq;
using lanrovel.client.Common.Network;
using lanrovel.client.CatalogsMgr.Storage;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.CatalogsMgr
{
    /// <summary>
    /// Server mode configuration helper - maps friendly mode names to endpoint URLs.
    /// </summary>
    public class CtgConfig
    {
        public string CatalogsMgrUrl { get; }

        private CtgConfig(string catalogsMgrUrl)
        {
            CatalogsMgrUrl = catalogsMgrUrl.TrimEnd('/');
        }

        /// <summary>
        /// Create from a named server mode.
        /// Supported: "local", "phm", "prod0", "production", "aws"
        /// </summary>
        public static CtgConfig FromMode(string mode)
        {
            // Mode matching ignores case and surrounding whitespace; a null mode throws
            // NullReferenceException before the switch.
            return mode.Trim().ToLowerInvariant() switch
            {
                "local" => new CtgConfig("http://localhost:5155"),
                "phm" => new CtgConfig("http://localhost:5155"),
                "prod0" => new CtgConfig("https://ct.prod0.example"),
                "production" => new CtgConfig("https://cat1.p1-dev.example"),
                "aws" => new CtgConfig("https://cat1.p1-dev.example"),
                _ => throw new ArgumentException($"Unknown server mode '{mode}'. Use: local, phm, production, aws.")
            };
        }

        /// <summary>
        /// Create from an explicit URL (overrides mode).
        /// </summary>
        public static CtgConfig FromUrl(string catalogsMgrUrl)
        {
            return new CtgConfig(catalogsMgrUrl);
        }
    }
}
