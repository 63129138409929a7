/*
 * Maps a named server mode to the endpoints of the catalogs, users, interactions, AI MCP, tables
 * and telemetry-access services. FromMode trims and lower-cases the mode, then picks a fixed
 * endpoint set, and it throws ArgumentException for any other value. IsValid answers the same
 * membership question without throwing. Each Uri property parses its string again on every read,
 * so a malformed string only fails when that property is used.
 */
using System;

namespace lanrovel.shared.ClientServer.Common {
    /// <summary>
    /// Instances come only from FromMode, because the constructor is private, and they cannot
    /// change after they are built.
    /// </summary>
    public class ServerConfigMode {
        /// <summary>
        /// Holds the canonical mode name, not the caller's input: "prod", "Production" and "
        /// production " all yield "production".
        /// </summary>
        public string Mode { get; }
        public string CatalogsMgrUrl { get; }
        public string UsersMgrUrl { get; }
        public string InteractionsMgrUrl { get; }
        public string AiServerMcpUrl { get; }
        public string TablesMgrUrl { get; }
        public string TelemetryAccessMgrUrl { get; }

        /// <summary>
        /// A new Uri is built on each access, so any UriFormatException is raised here rather than
        /// when the mode is resolved.
        /// </summary>
        public Uri CatalogsMgrUri => new(CatalogsMgrUrl);
        public Uri UsersMgrUri => new(UsersMgrUrl);
        public Uri InteractionsMgrUri => new(InteractionsMgrUrl);
        public Uri AiServerMcpUri => new(AiServerMcpUrl);
        public Uri TablesMgrUri => new(TablesMgrUrl);
        public Uri TelemetryAccessMgrUri => new(TelemetryAccessMgrUrl);

        private ServerConfigMode(string mode, string catalogsMgr, string usersMgr, string interactionsMgr,
            string aiServerMcp, string tablesMgr, string telemetryAccessMgr) {
            Mode = mode;
            CatalogsMgrUrl = catalogsMgr;
            UsersMgrUrl = usersMgr;
            InteractionsMgrUrl = interactionsMgr;
            AiServerMcpUrl = aiServerMcp;
            TablesMgrUrl = tablesMgr;
            TelemetryAccessMgrUrl = telemetryAccessMgr;
        }

        /// <summary>
        /// Accepts exactly the modes FromMode resolves, after the same trim and lower-casing, so "
        /// PROD " is valid. A new mode must be added to both switches, or the two methods will
        /// disagree. A null mode throws NullReferenceException from Trim.
        /// </summary>
        public static bool IsValid(string mode) => mode.Trim().ToLowerInvariant() switch {
            "local" or "prod0" or "phm" or "aws" or "cat2" or "prod" or "production" => true,
            _ => false,
        };

        /// <summary>Resolves a mode value to its server endpoints.</summary>
        public static ServerConfigMode FromMode(string mode) => mode.Trim().ToLowerInvariant() switch {
            "local" => new ServerConfigMode(
                mode: "local",
                catalogsMgr: "http://localhost:5155",
                usersMgr: "http://localhost:5189",
                interactionsMgr: "http://localhost:5308",
                aiServerMcp: "https://mcp.playnet.example",
                tablesMgr: "http://localhost:5144",
                telemetryAccessMgr: "http://localhost:5290"),
            "phm" => new ServerConfigMode(
                mode: "phm",
                catalogsMgr: "http://localhost:5154",
                usersMgr: "http://localhost:5190",
                interactionsMgr: "http://localhost:5307",
                aiServerMcp: "https://mcp.playnet.example",
                tablesMgr: "http://localhost:5144",
                telemetryAccessMgr: "http://localhost:5290"),
            "aws" => new ServerConfigMode(
                mode: "aws",
                catalogsMgr: "https://cat1.p1-dev.playnet.example",
                usersMgr: "https://us1.p1-dev.playnet.example",
                interactionsMgr: "https://int1.p1-dev.playnet.example",
                aiServerMcp: "https://mcp.playnet.example",
                tablesMgr: "https://tm1.p1-dev.playnet.example",
                telemetryAccessMgr: "https://tel1.p1-dev.playnet.example"),
            "cat2" => new ServerConfigMode(
                mode: "cat2",
                catalogsMgr: "https://cat2.p1-dev.arcadia.example",
                usersMgr: "https://us1.p1-dev.playnet.example",
                interactionsMgr: "https://int1.p1-dev.playnet.example",
                aiServerMcp: "https://mcp.playnet.example",
                tablesMgr: "https://tm1.p1-dev.playnet.example",
                telemetryAccessMgr: "https://tel1.p1-dev.playnet.example"),
            "prod" or "production" => new ServerConfigMode(
                mode: "production",
                catalogsMgr: "https://cat1.p1-dev.playnet.example",
                usersMgr: "https://us1.p1-dev.playnet.example",
                interactionsMgr: "https://int1.p1-dev.playnet.example",
                aiServerMcp: "https://mcp.playnet.example",
                tablesMgr: "https://tm1.p1-dev.playnet.example",
                telemetryAccessMgr: "https://tel1.p1-dev.playnet.example"),
            "prod0" => new ServerConfigMode(
                mode: "prod0",
                catalogsMgr: "https://ct.arcadia.example",
                usersMgr: "https://us.arcadia.example",
                interactionsMgr: "https://inter.arcadia.example",
                aiServerMcp: "https://aiserver.arcadia.example",
                tablesMgr: "https://tm.arcadia.example",
                telemetryAccessMgr: "https://tel.arcadia.example"),
            _ => throw new ArgumentException(
                $"Unknown server mode '{mode}'. Use: local, phm, aws, cat2, prod/production, prod0."),
        };
    }
}
