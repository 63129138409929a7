using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Utility for creating generic envelope JSON objects for non-graph assets.
    /// 
    /// ┌─ STORAGE CONTEXT ARCHITECTURE ──────────────────────────────────────────────────────┐
    /// │                                                                                      │
    /// │  "Address" and "Identity" are mutually exclusive storage contexts. They cannot be    │
    /// │  combined. The storage context determines how the envelope references binary assets.│
    /// │                                                                                      │
    /// │  ADDRESS  = Path string pointing to a catalog location on the machine serving this   │
    /// │             file, or an absolute file system path to an externally located file.     │
    /// │                                                                                      │
    /// │             The format is catalog URI + "/path/within/catalog":                      │
    /// │             {catalogUid}/images/logo.png                                             │
    /// │             {catalogUid}/cards/fire/fire-001.cardtemplate.file                        │
    /// │                                                                                      │
    /// │  IDENTITY = Globally unique assetId of a previously uploaded asset only.             │
    /// │                                                                                      │
    /// │             Requires the asset to be uploaded BEFORE the envelope can be created.    │
    /// │             The workflow is: upload asset via AssetService, receive assetId,         │
    /// │             THEN create envelope with that assetId in storagePath field.              │
    /// │             It is never a path string - only an assetId.                              │
    /// │                                                                                      │
    /// ├─ WHY 'storagePath' NOT 'storageAddress' ──────────────────────────────────────────────┤
    /// │                                                                                      │
    /// │  The field name is 'storagePath', not 'storageAddress'. 'storagePath' is more        │
    /// │  precise: it's a path (address) OR an identity (assetId), never both simultaneously.  │
    /// │                                                                                      │
    /// │  Old implementation used separate 'storagePath' field PLUS 'catalogUid' field        │
    /// │  which created duplication and ambiguity. Now one field, mutually exclusive modes.   │
    /// │                                                                                      │
    /// └──────────────────────────────────────────────────────────────────────────────────────┘
    ///
    /// NOTE: This utility handles envelopes for images, html files, templates, etc., which all use
    /// the generic base pattern similar to what GraphEnvelope is to IGraphInstanceData.
    /// Each envelope type uses this utility to wrap their specific data in the generic
    /// envelope format with standard database metadata (id, filetype, version, createdAt, assets[]).
    /// </summary>
    public static class EnvelopeUtility
    {
        static readonly Newtonsoft.Json.JsonSerializerSettings s_serializeSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        [Serializable]
        public class EnvelopeBase
        {
            public string id = string.Empty;

            public string filetype = string.Empty;

            public int version;

            public string name = string.Empty;

            public string description = string.Empty;

            public string[] tags = Array.Empty<string>();

            public long createdAt;

            public long modifiedAt;

            public string createdBy = string.Empty;

            [Obsolete("Redundant with storage context. No longer written. Kept for legacy deserialization.")]
            public string catalogUid;

            public long sizeOnDisk;

            public string thumbnailPath;

            public Dictionary<string, string> builtBy;

            /// <summary>
            /// Stamp recorded at the last capture attempt. See <see cref="ThumbnailCaptureVersion"/>.
            /// </summary>
            public string thumbnailFingerprint;
        }

        [Serializable]
        public class EnvelopeAsset
        {
            public string role = string.Empty;

            public string contentType = string.Empty;

            public string ext = string.Empty;

            public long byteSize;

            public string storagePath = string.Empty;

            // Note: catalogUid removed - it was redundant with storage context.
            // Assets now use storagePath as "storage context":
            // - Catalog path: "{catalogUid}/path/to/file" (internal)
            // - Absolute path: "/Volumes/usbvol/... or other absolute file path" (external)
        }

        /// <summary>
        /// One envelope read from a catalog: the key of its catalog, its role or file name, its
        /// local path and its bytes.
        /// </summary>
        public class CatalogEnvelopeWorkItem
        {
            public string catalogEnvelopeKey = string.Empty;

            public string envelopeRelativePath = string.Empty;

            public string sourceEnvelopePath = string.Empty;

            public byte[]? envelopeBytes;
        }

        [Serializable]
        public class GenericEnvelope : EnvelopeBase
        {
            public EnvelopeAsset[] assets = Array.Empty<EnvelopeAsset>();

            public GenericEnvelope() { }
        }

        /// <summary>
        /// Typed role constants – prefer these over raw strings in envelope code.
        /// 
        /// ┌─ STORAGE CONTEXT ARCHITECTURE ─────────────────────────────────────────────────────┐
        /// │                                                                                  │
        /// │  ADDRESS  = Path string pointing to a location on disk (can also be a logical   │
        /// │             catalog path that server resolves). Example:                          │
        /// │             {catalogUid}/images/logo.png                                         │
        /// │             {catalogUid}/cards/fire/fire-001.cardtemplate.file                    │
        /// │                                                                                  │
        /// │  IDENTITY = Globally unique assetId of a previously uploaded asset.             │
        /// │             Asset MUST be uploaded BEFORE referencing by identity.               │
        /// │             Cannot be a path - only an assetId.                                  │
        /// │                                                                                  │
        /// │  NOTE: Most asset references use ADDRESS (see Original, Image, Thumbnail).      │
        /// │        Sub-assets inside a graph use FileId (not here).                          │
        /// └──────────────────────────────────────────────────────────────────────────────────┘
        /// </summary>
        [Obsolete("Use EnvelopeRole enum instead of string constants")]
        public static class Roles
        {
            public const string Original = "original";
            public const string TemplateDefinition = "templateDefinition";
            public const string DeckDefinition = "deckDefinition";
            public const string DeckReleaseDefinition = "deckReleaseDefinition";
            public const string PlayfieldDefinition = "playfieldDefinition";
            public const string Image = "image";
            public const string Symbol = "symbol";
            public const string CardTemplate = "cardTemplate";
            public const string CardImage = "cardImage";
            public const string Thumbnail = "thumbnail";
        }

        /// <summary>
        /// Create a generic envelope for an image file.
        /// Example filetype IDs: "#image", "#symbol"
        /// </summary>
        public static GenericEnvelope CreateImageEnvelope(
            string envelopeId,
            string fileName,
            string originalAssetPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Derive display name from filename without extension
            string name = Path.GetFileNameWithoutExtension(fileName ?? "");
            // Derive extension and map to content type
            string ext = Path.GetExtension(fileName ?? "");
            // A file name with no extension is treated as PNG, so the asset gets image/png and ext
            // "png".
            if (string.IsNullOrEmpty(ext)) ext = ".png"; // default
            // The asset stores the extension without its dot, while ComputeContentTypeFromExt
            // accepts either form.
            string normalizedExt = ext.StartsWith(".") ? ext.Substring(1) : ext;
            string contentType = ComputeContentTypeFromExt(ext);

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "image",
                version = 1,
                name = string.IsNullOrEmpty(name) ? envelopeId : name,
                description = "",
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? "",
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            // Ensure the original image asset is present
            EnsureAsset(envelope, EnvelopeRole.Original, contentType, normalizedExt, byteSize, originalAssetPath);

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for an HTML envelope file.
        /// </summary>
        public static GenericEnvelope CreateHtmlEnvelope(
            string envelopeId,
            string fileName,
            string originalAssetPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string name = Path.GetFileNameWithoutExtension(fileName ?? "");

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "html",
                version = 1,
                name = string.IsNullOrEmpty(name) ? envelopeId : name,
                description = "",
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? "",
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureAsset(envelope, EnvelopeRole.Original, "text/html", "html", byteSize, originalAssetPath);

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for a card template file.
        /// </summary>
        public static GenericEnvelope CreateCardTemplateEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "cardtemplate",
                version = 1,
                name = string.IsNullOrEmpty(name) ? envelopeId : name,
                description = "",
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? "",
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            // Card template definitions are stored externally in content storage
            EnsureSingletonAsset(envelope, EnvelopeRole.TemplateDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for a deck file.
        /// </summary>
        public static GenericEnvelope CreateDeckComposerEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "deckcomposer",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "Deck Builder" : name,
                description = "",
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? "",
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.DeckDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for a user-defined card size file.
        /// </summary>
        public static GenericEnvelope CreateCardSizeEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "cardsize",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "Custom Card Size" : name,
                description = "",
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? "",
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.CardSizeDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for a deck release JSON.
        /// </summary>
        public static GenericEnvelope CreateDeckReleaseEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "deckrelease",
                version = 1,
                name = string.IsNullOrEmpty(name) ? envelopeId : name,
                description = "",
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? "",
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.DeckReleaseDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for a playfield file (v1 shape only).
        /// </summary>
        public static GenericEnvelope CreatePlayfieldEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "playfield",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "New Playfield" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.PlayfieldDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for an upgraded playfield file (v2 shape).
        /// </summary>
        public static GenericEnvelope CreatePlayfieldEnvelopeV2(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "playfield",
                version = 2,
                name = string.IsNullOrEmpty(name) ? "New Playfield" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.PlayfieldDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        public static GenericEnvelope CreateDiceEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "dice",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "New Dice" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.DiceDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        public static GenericEnvelope CreateTokenEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "token",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "New Token" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.TokenDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        public static GenericEnvelope CreatePlaymatEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "playmat",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "New Playmat" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.PlaymatDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        public static GenericEnvelope CreateBoardEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "board",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "New Board" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.BoardDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        public static GenericEnvelope CreateWidgetEnvelope(
            string envelopeId,
            string name,
            string definitionPath,
            long byteSize,
            string createdBy,
            string catalogUid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "widget",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "New Widget" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = byteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            EnsureSingletonAsset(envelope, EnvelopeRole.WidgetDefinition, "application/json", "json", byteSize, definitionPath);

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for a Rules file (v1 shape).
        /// Contains game rules HTML and optional DORROVAN implementation HTML as assets.
        /// </summary>
        public static GenericEnvelope CreateRulesEnvelopeV1(
            string envelopeId,
            string name,
            string gameRulesPath,
            long gameRulesByteSize,
            string dorrovanImplementationPath,
            long dorrovanImplementationByteSize,
            string createdBy,
            string catalogUid,
            string projectResourcesPath = null,
            long projectResourcesByteSize = 0,
            string htmlPlayersPath = null,
            long htmlPlayersByteSize = 0,
            string pluginsPath = null,
            long pluginsByteSize = 0)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "rules",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "Rules" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = gameRulesByteSize + dorrovanImplementationByteSize + projectResourcesByteSize + htmlPlayersByteSize + pluginsByteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            // The game rules asset is always added, even when gameRulesPath is null or empty; the
            // other assets are added only when their path is non-empty.
            EnsureSingletonAsset(envelope, EnvelopeRole.GameRules, "text/html", "html", gameRulesByteSize, gameRulesPath);
            if (!string.IsNullOrEmpty(dorrovanImplementationPath))
            {
                EnsureSingletonAsset(envelope, EnvelopeRole.DorrovanImplementation, "text/html", "html", dorrovanImplementationByteSize, dorrovanImplementationPath);
            }
            if (!string.IsNullOrEmpty(projectResourcesPath))
            {
                EnsureSingletonAsset(envelope, EnvelopeRole.ProjectResources, "application/json", "json", projectResourcesByteSize, projectResourcesPath);
            }
            if (!string.IsNullOrEmpty(htmlPlayersPath))
            {
                EnsureSingletonAsset(envelope, EnvelopeRole.HtmlPlayers, "application/json", "json", htmlPlayersByteSize, htmlPlayersPath);
            }
            if (!string.IsNullOrEmpty(pluginsPath))
            {
                EnsureSingletonAsset(envelope, EnvelopeRole.Plugins, "application/json", "json", pluginsByteSize, pluginsPath);
            }

            return envelope;
        }

        /// <summary>
        /// Create a generic envelope for an AI data file (v1 shape).
        /// Contains conversations and mcp-activity JSON assets.
        /// </summary>
        public static GenericEnvelope CreateAiEnvelopeV1(
            string envelopeId,
            string name,
            string conversationsPath,
            long conversationsByteSize,
            string mcpActivityPath,
            long mcpActivityByteSize,
            string scriptsPath,
            long scriptsByteSize,
            string dorrovanImplementationPath,
            long dorrovanImplementationByteSize,
            string pluginsPath,
            long pluginsByteSize,
            string htmlPlayersPath,
            long htmlPlayersByteSize,
            string createdBy)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var envelope = new GenericEnvelope
            {
                id = envelopeId,
                filetype = "ai",
                version = 1,
                name = string.IsNullOrEmpty(name) ? "AI" : name,
                description = string.Empty,
                tags = Array.Empty<string>(),
                createdAt = now,
                modifiedAt = now,
                createdBy = createdBy ?? string.Empty,
                sizeOnDisk = conversationsByteSize + mcpActivityByteSize + scriptsByteSize + dorrovanImplementationByteSize + pluginsByteSize + htmlPlayersByteSize,
                assets = Array.Empty<EnvelopeAsset>()
            };

            // Unlike the rules envelope, every asset here is added unconditionally, so empty paths
            // still produce assets with empty storagePath.
            EnsureSingletonAsset(envelope, EnvelopeRole.Conversations, "application/json", "json", conversationsByteSize, conversationsPath);
            EnsureSingletonAsset(envelope, EnvelopeRole.McpActivity, "application/json", "json", mcpActivityByteSize, mcpActivityPath);
            EnsureSingletonAsset(envelope, EnvelopeRole.Scripts, "application/json", "json", scriptsByteSize, scriptsPath);
            EnsureSingletonAsset(envelope, EnvelopeRole.DorrovanImplementation, "text/html", "html", dorrovanImplementationByteSize, dorrovanImplementationPath);
            EnsureSingletonAsset(envelope, EnvelopeRole.Plugins, "application/json", "json", pluginsByteSize, pluginsPath);
            EnsureSingletonAsset(envelope, EnvelopeRole.HtmlPlayers, "application/json", "json", htmlPlayersByteSize, htmlPlayersPath);

            return envelope;
        }

        /// <summary>
        /// Ensure an asset with the given role and storagePath is present on the envelope.
        /// If an asset with the same role and storagePath exists, update its metadata; otherwise add a new asset.
        /// 
        /// v5 semantics:
        /// - IMAGE:  'storagePath' = catalog URI "{catalogUid}/images/logo.png"
        /// - FACTION: 'storagePath' = identity reference "asset://asset-abc-123" once uploaded
        /// </summary>
        public static void EnsureAsset(
            GenericEnvelope env,
            EnvelopeRole role,
            string contentType,
            string ext,
            long byteSize,
            string storagePath)
        {
            // The string overload already sets thumbnailPath when the role string is "thumbnail",
            // so this check repeats that step for the enum path.
            EnsureAsset(env, EnvelopeRoleExtensions.ToRoleString(role), contentType, ext, byteSize, storagePath);

            // Update envelope-level thumbnailPath when storing a thumbnail asset
            if (role == EnvelopeRole.Thumbnail && !string.IsNullOrEmpty(storagePath))
            {
                env.thumbnailPath = storagePath;
            }
        }

        /// <summary>
        /// Ensure an asset with the given role and storagePath is present on the envelope (string overload).
        /// **Obsolete**: Use EnsureAsset(GenericEnvelope, EnvelopeRole, ...) instead to avoid string typos.
        /// </summary>
        public static void EnsureAsset(
            GenericEnvelope env,
            string role,
            string contentType,
            string ext,
            long byteSize,
            string storagePath)
        {
            if (env == null) return;
            if (env.assets == null) env.assets = Array.Empty<EnvelopeAsset>();

            var list = env.assets.ToList();

            // For singleton roles (thumbnail, original, definition), match by role alone
            // For other roles, match by both role and storagePath
            EnvelopeAsset? existing;
            // Only the literal role strings thumbnail, original and definition match by role
            // alone; every other role, including the specific definition roles like
            // templateDefinition, also needs an equal storagePath, so calling this with a new path
            // adds a second asset instead of replacing the first.
            if (string.Equals(role, "thumbnail", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "original", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "definition", StringComparison.OrdinalIgnoreCase))
            {
                existing = list.FirstOrDefault(a => a != null && string.Equals(a.role, role, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Matching ignores case on storagePath as well as role, so two paths that differ
                // only in letter case count as the same asset.
                existing = list.FirstOrDefault(a => a != null && string.Equals(a.role, role, StringComparison.OrdinalIgnoreCase) && string.Equals(a.storagePath, storagePath, StringComparison.OrdinalIgnoreCase));
            }
            if (existing != null)
            {
                // A null contentType or empty ext or storagePath keeps the stored value, but
                // byteSize is always overwritten, including with 0.
                existing.contentType = contentType ?? existing.contentType;
                existing.ext = string.IsNullOrEmpty(ext) ? existing.ext : ext.TrimStart('.');
                existing.byteSize = byteSize;
                existing.storagePath = string.IsNullOrEmpty(storagePath) ? existing.storagePath : storagePath;
            }
            else
            {
                var asset = new EnvelopeAsset
                {
                    role = role,
                    contentType = contentType,
                    ext = string.IsNullOrEmpty(ext) ? "" : ext.TrimStart('.'),
                    byteSize = byteSize,
                    storagePath = storagePath
                };
                list.Add(asset);
            }

            // The array is rebuilt and reassigned rather than mutated, so any caller holding the
            // old env.assets array does not see the change.
            env.assets = list.ToArray();
            UpdateModified(env);

            // Also update envelope-level thumbnailPath when updating a thumbnail asset
            if (string.Equals(role, "thumbnail", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(storagePath))
            {
                env.thumbnailPath = storagePath;
            }

            // Keep persisted envelope sizeOnDisk (total bytes across all assets) in sync
            try
            {
                // sizeOnDisk becomes the sum of all asset byteSizes, replacing whatever the
                // factory methods set; for example assets of 100 and 250 bytes give 350.
                env.sizeOnDisk = env.assets.Where(a => a != null).Select(a => a.byteSize).Aggregate(0L, (acc, v) => acc + v);
            }
            catch { }
        }

        /// <summary>
        /// Ensure a "singleton" asset with the given role is present on the envelope.
        /// Unlike EnsureAsset which matches by both role+storagePath, this fully replaces
        /// any existing asset that holds the same role, regardless of its storagePath.
        /// Use this for assets that should have exactly one per role (e.g., Original,
        /// TemplateDefinition, DeckDefinition) to prevent stale references when
        /// storagePath changes between edits.
        /// </summary>
        public static void EnsureSingletonAsset(
            GenericEnvelope env,
            EnvelopeRole role,
            string contentType,
            string ext,
            long byteSize,
            string storagePath)
        {
            EnsureSingletonAsset(env, EnvelopeRoleExtensions.ToRoleString(role), contentType, ext, byteSize, storagePath);
        }

        /// <summary>
        /// Ensure a "singleton" asset with the given role is present (string overload).
        /// **Obsolete**: Use EnsureSingletonAsset(GenericEnvelope, EnvelopeRole, ...) instead.
        /// </summary>
        public static void EnsureSingletonAsset(
            GenericEnvelope env,
            string role,
            string contentType,
            string ext,
            long byteSize,
            string storagePath)
        {
            if (env == null) return;
            if (env.assets == null) env.assets = Array.Empty<EnvelopeAsset>();

            var list = env.assets.ToList();

            // Collect ALL existing assets with this role
            var existing = list.Where(a => a != null && string.Equals(a.role, role, StringComparison.OrdinalIgnoreCase)).ToList();
            // Only the first asset holding this role survives; duplicates left by earlier
            // EnsureAsset calls with differing paths are dropped here.
            if (existing.Count > 0)
            {
                // Update the first one, remove any extras
                var target = existing[0];
                target.contentType = contentType ?? target.contentType;
                target.ext = string.IsNullOrEmpty(ext) ? target.ext : ext.TrimStart('.');
                target.byteSize = byteSize;
                // An empty storagePath keeps the previous path, so a singleton cannot be cleared
                // through this method.
                target.storagePath = string.IsNullOrEmpty(storagePath) ? target.storagePath : storagePath;

                // Remove all other assets with this role
                for (int i = 1; i < existing.Count; i++)
                {
                    list.Remove(existing[i]);
                }
            }
            else
            {
                // No existing asset with this role — add one
                var asset = new EnvelopeAsset
                {
                    role = role,
                    contentType = contentType,
                    ext = string.IsNullOrEmpty(ext) ? "" : ext.TrimStart('.'),
                    byteSize = byteSize,
                    storagePath = storagePath
                };
                list.Add(asset);
            }

            env.assets = list.ToArray();
            UpdateModified(env);

            // Keep persisted envelope sizeOnDisk (total bytes across all assets) in sync
            try
            {
                // Same running total as in EnsureAsset, so the sum reflects the asset list after
                // duplicates were removed.
                env.sizeOnDisk = env.assets.Where(a => a != null).Select(a => a.byteSize).Aggregate(0L, (acc, v) => acc + v);
            }
            catch { }
        }

        public static bool TryGetAsset(GenericEnvelope env, EnvelopeRole role, [MaybeNullWhen(false)] out EnvelopeAsset asset)
        {
            return TryGetAsset(env, EnvelopeRoleExtensions.ToRoleString(role), out asset);
        }

        public static bool TryGetAsset(GenericEnvelope env, string role, [MaybeNullWhen(false)] out EnvelopeAsset asset)
        {
            asset = null;
            if (env == null || env.assets == null) return false;
            foreach (var a in env.assets)
            {
                if (a == null) continue;
                if (string.Equals(a.role, role, StringComparison.OrdinalIgnoreCase))
                {
                    asset = a;
                    return true;
                }
            }
            return false;
        }

        public static void UpdateModified(EnvelopeBase env)
        {
            if (env == null) return;
            env.modifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static string ComputeContentTypeFromExt(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return "application/octet-stream";
            // A leading dot is added when missing so "png" and ".PNG" both map to image/png.
            string e = ext.StartsWith(".") ? ext.ToLowerInvariant() : ("." + ext.ToLowerInvariant());
            switch (e)
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".webp": return "image/webp";
                case ".svg": return "image/svg+xml";
                case ".json": return "application/json";
                default: return "application/octet-stream";
            }
        }

        public static List<EnvelopeAsset> TryParseAssets(string fileContent)
        {
            var assets = new List<EnvelopeAsset>();
            if (string.IsNullOrEmpty(fileContent))
            {
                return assets;
            }

            try
            {
                var root = JObject.Parse(fileContent);
                var assetsNode = root["assets"] as JArray;
                if (assetsNode == null)
                {
                    return assets;
                }

                foreach (var item in assetsNode)
                {
                    if (!(item is JObject obj))
                    {
                        continue;
                    }

                    var asset = new EnvelopeAsset
                    {
                        role = (string?)obj["role"] ?? string.Empty,
                        contentType = (string?)obj["contentType"] ?? string.Empty,
                        ext = (string?)obj["ext"] ?? string.Empty,
                        byteSize = obj["byteSize"] != null ? ((long?)obj["byteSize"]).GetValueOrDefault() : 0,
                        storagePath = (string?)obj["storagePath"] ?? string.Empty
                    };

                    assets.Add(asset);
                }
            }
            catch
            {
                // Best-effort only; return what was parsed on failure
            }

            return assets;
        }

        /// <summary>
        /// Get the appropriate role for an envelope based on its filetype.
        /// Used to determine which asset contains the definition JSON.
        /// </summary>
        public static EnvelopeRole GetDefinitionRoleFor(string filetype)
        {
            // A missing filetype, or any filetype not listed below (image, html, rules, ai),
            // resolves to the Original role.
            if (string.IsNullOrEmpty(filetype))
                return EnvelopeRole.Original;

            var ft = filetype.ToLowerInvariant();
            if (ft == "cardtemplate") return EnvelopeRole.TemplateDefinition;
            if (ft == "deckcomposer") return EnvelopeRole.DeckDefinition;
            if (ft == "deckrelease") return EnvelopeRole.DeckReleaseDefinition;
            if (ft == "playfield") return EnvelopeRole.PlayfieldDefinition;
            if (ft == "dice") return EnvelopeRole.DiceDefinition;
            if (ft == "token") return EnvelopeRole.TokenDefinition;
            if (ft == "playmat") return EnvelopeRole.PlaymatDefinition;
            if (ft == "board") return EnvelopeRole.BoardDefinition;
            if (ft == "cardsize") return EnvelopeRole.CardSizeDefinition;
            if (ft == "widget") return EnvelopeRole.WidgetDefinition;

            return EnvelopeRole.Original;
        }

        /// <summary>
        /// Get definition role as string (backward compatibility).
        /// **Obsolete**: Use GetDefinitionRoleFor returning EnvelopeRole enum.
        /// </summary>
        [Obsolete("Use GetDefinitionRoleFor returning EnvelopeRole enum instead")]
        public static string GetDefinitionRoleForString(string filetype)
        {
            return EnvelopeRoleExtensions.ToRoleString(GetDefinitionRoleFor(filetype));
        }

        /// <summary>
        /// Get the definition asset from an envelope (if it exists).
        /// </summary>
        public static bool TryGetDefinition(GenericEnvelope env, [MaybeNullWhen(false)] out EnvelopeAsset definition)
        {
            definition = null;
            if (env == null) return false;

            // The definition is found by the envelope's own filetype, so an envelope whose
            // filetype disagrees with its assets reports no definition.
            var definitionRole = GetDefinitionRoleFor(env.filetype);
            return TryGetAsset(env, definitionRole, out definition);
        }

        /// <summary>
        /// Ensure the correct definition asset exists on an envelope.
        /// Routes to correct role based on filetype, creates if missing.
        /// </summary>
        public static void EnsureDefinition(
            GenericEnvelope env,
            string filetype,
            string ext,
            long byteSize,
            string storagePath)
        {
            if (env == null) return;

            var definitionRole = GetDefinitionRoleFor(filetype);
            var contentType = ComputeContentTypeFromExt(ext);

            // The singleton form replaces any existing asset holding the definition role,
            // whatever its storagePath.
            EnsureSingletonAsset(env, definitionRole, contentType, ext, byteSize, storagePath);
        }

        /* ===================== SERIALIZATION HELPERS ===================== */

        /// <summary>
        /// Serialize a generic envelope to JSON.
        /// </summary>
        /// <param name="env">The generic envelope instance.</param>
        /// <param name="pretty">Pretty print JSON.</param>
        public static string Serialize(GenericEnvelope env, bool pretty)
        {
            // Null fields such as thumbnailPath and builtBy are left out of the JSON rather than
            // written as null.
            return JsonConvert.SerializeObject(env, pretty ? Formatting.Indented : Formatting.None, s_serializeSettings);
        }

        /// <summary>
        /// Bump this whenever the thumbnail-render pipeline changes, so stored stamps stop matching and
        /// every envelope is treated as "not captured yet".
        /// </summary>
        public const string ThumbnailCaptureVersion = "cap2";

        /// <summary>"capVersion|layout:{layoutHash}|t:{elementId}={textureLastModified}|…"</summary>
        public static string ComputeTemplateThumbnailFingerprint(
            CardDefinition cardDefinition,
            string catalogUid,
            System.Func<string, string, long> getAssetLastModified)
        {
            // An empty fingerprint is returned instead of throwing, so callers comparing against a
            // stored stamp treat a missing definition as "not captured".
            if (cardDefinition == null || getAssetLastModified == null)
                return string.Empty;

            var sb = new StringBuilder();
            // The capture version goes first so bumping it makes every previously stored stamp
            // unequal to any newly computed one.
            sb.Append(ThumbnailCaptureVersion);

            // The anonymous object's property names and order define the hashed JSON, so renaming
            // v, sz, front etc. invalidates every stored fingerprint the same way bumping
            // ThumbnailCaptureVersion does.
            string layoutJson = JsonConvert.SerializeObject(new
            {
                v = cardDefinition.DefinitionVersion,
                sz = cardDefinition.SizeData,
                front = cardDefinition.LayoutData,
                back = cardDefinition.BackLayoutData,
                shared = cardDefinition.SharedLayoutDataField,
                layers = cardDefinition.EditorData?.Layers,
                groups = cardDefinition.EditorData?.LayerGroups,
                sfxAzDeg = cardDefinition.EditorData?.SfxGlobalLightAngleDeg,
                sfxElevDeg = cardDefinition.EditorData?.SfxGlobalLightElevationDeg
            });
            // The layout is hashed rather than embedded so the stamp stays short; any change in
            // how these fields serialize (renamed property, new field) changes every hash and
            // forces recapture.
            byte[] layoutBytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(layoutJson));
            sb.Append("|layout:").Append(Convert.ToHexString(layoutBytes));

            // Element order from AllElementsAllSides is baked into the string, so reordering
            // elements changes the fingerprint even when nothing visible changed.
            foreach (var e in cardDefinition.AllElementsAllSides())
            {
                if (e == null) continue;
                // Number elements contribute their default pip symbol id, so a pip symbol edit
                // invalidates the stamp just as a symbol or image texture edit does.
                string? textureGuid = e switch
                {
                    SymbolElementData sym => sym.TextureGuid,
                    ImageElementData img => img.TextureGuid,
                    NumberElementData num => num.DefaultPipSymbolId,
                    _ => null
                };
                if (string.IsNullOrEmpty(textureGuid)) continue;
                // The callback receives the catalog uid and the texture id, and a return of 0
                // marks the texture as unresolved for HasUnresolvedAssetStamps; any change to the
                // stamp format must keep the "|t:{elementId}={value}" shape that method splits on.
                long lastMod = getAssetLastModified(catalogUid, textureGuid);
                sb.Append("|t:").Append(e.ElementId).Append('=').Append(lastMod);
            }

            return sb.ToString();
        }

        /// <summary>
        /// True when <paramref name="fingerprint"/> recorded at least one art texture that could not be
        /// resolved (timestamp 0) — i.e. the catalog entry wasn't valid yet at capture time, so the
        /// stored stamp is stale and the envelope needs a retry once the catalog loads.
        /// </summary>
        public static bool HasUnresolvedAssetStamps(string? fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return false;
            foreach (var part in fingerprint.Split('|'))
            {
                // A part counts as unresolved only when it has the "t:" prefix and its value is
                // exactly 0, so "t:a=10" does not match but "t:a=0" does; layout and version parts
                // never match because they lack the prefix.
                if (part.StartsWith("t:", StringComparison.Ordinal) && part.EndsWith("=0", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Deserialize an envelope JSON string into a GenericEnvelope.
        /// Returns null if parsing fails.
        /// </summary>
        /// <param name="json">The envelope JSON string to deserialize.</param>
        public static GenericEnvelope? Deserialize(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                // A JSON literal null yields null here without logging, while malformed JSON is
                // logged and also returns null.
                return JsonConvert.DeserializeObject<GenericEnvelope>(json);
            }
            catch (Exception ex)
            {
                DLogger.LogError(null, "[EnvelopeUtility] Failed to deserialize envelope: " + ex.Message);
                return null;
            }
        }

        public static GenericEnvelope? Deserialize(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            string json = Encoding.UTF8.GetString(bytes);
            return Deserialize(json);
        }

        public static string? TryGetOriginalStoragePath(byte[] envelopeBytes)
        {
            var env = Deserialize(envelopeBytes);
            if (env?.assets == null) return null;

            foreach (var asset in env.assets)
            {
                // Returns the first Original asset that has a non-empty path, skipping Original
                // entries with an empty one.
                if (asset != null && !string.IsNullOrEmpty(asset.storagePath) &&
                    string.Equals(asset.role, EnvelopeRoleExtensions.ToRoleString(EnvelopeRole.Original), StringComparison.OrdinalIgnoreCase))
                {
                    return asset.storagePath;
                }
            }

            return null;
        }

        public static bool FixThumbnailPath(GenericEnvelope env, bool force = false)
        {
            if (env == null || env.assets == null) return false;
            // Without force, an already set thumbnailPath is left as is even when it differs from
            // the thumbnail asset's path.
            if (!force && !string.IsNullOrEmpty(env.thumbnailPath)) return false;

            var thumb = env.assets.FirstOrDefault(a => a != null && string.Equals(a.role, "thumbnail", StringComparison.OrdinalIgnoreCase));
            if (thumb != null && !string.IsNullOrEmpty(thumb.storagePath))
            {
                env.thumbnailPath = thumb.storagePath;
                UpdateModified(env);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Attempt to classify an envelope by its storage path.
        /// Returns a human-friendly string like "Image", "Symbol", "CardTemplate", "DeckComposer", "Playfield", or "Unknown".
        /// </summary>
        public static string ClassifyEnvelopeFromPath(string? assetPath)
        {
            if (string.IsNullOrEmpty(assetPath)) return "Unknown";
            var lower = assetPath.ToLowerInvariant();
            // Only the final suffix is checked, so the whole path must end with the typed ".file"
            // name; token, playmat, board, rules and ai paths all return "Unknown".
            if (lower.EndsWith(".image.file")) return "Image";
            if (lower.EndsWith(".symbol.file")) return "Symbol";
            if (lower.EndsWith(".cardtemplate.file")) return "CardTemplate";
            if (lower.EndsWith(".deckcomposer.file")) return "DeckComposer";
            if (lower.EndsWith(".deckrelease.file")) return "DeckRelease";
            if (lower.EndsWith(".playfield.file")) return "Playfield";
            if (lower.EndsWith(".widget.file")) return "Widget";
            if (lower.EndsWith(".dice.file")) return "Dice";
            if (lower.EndsWith(".html.file")) return "HTML";
            return "Unknown";
        }

        /// <summary>
        /// Get all assets with the given role from an envelope.
        /// 
        /// Role Patterns:
        /// - Singleton roles (thumbnail, original): Use first()
        /// - Multi-asset roles (symbol, cardTemplate, cardImage): Use GetAssetsByRole()
        /// 
        /// Examples:
        ///   var symbols = GetAssetsByRole(envelope, EnvelopeRole.Symbol);
        ///   var templates = GetAssetsByRole(envelope, EnvelopeRole.CardTemplate);
        ///   var cardImages = GetAssetsByRole(envelope, EnvelopeRole.CardImage);
        /// </summary>
        public static List<EnvelopeAsset> GetAssetsByRole(GenericEnvelope env, EnvelopeRole role)
        {
            return GetAssetsByRole(env, EnvelopeRoleExtensions.ToRoleString(role));
        }

        /// <summary>
        /// Get all assets with the given role from an envelope (string overload).
        /// **Obsolete**: Use GetAssetsByRole(GenericEnvelope, EnvelopeRole) instead.
        /// </summary>
        public static List<EnvelopeAsset> GetAssetsByRole(GenericEnvelope env, string role)
        {
            var result = new List<EnvelopeAsset>();
            if (env?.assets == null || string.IsNullOrEmpty(role)) return result;

            foreach (var asset in env.assets)
            {
                // Unlike the other lookups, a null entry in assets is not skipped here and throws.
                if (string.Equals(asset.role, role, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(asset);
                }
            }
            return result;
        }

        /// <summary>
        /// Get all storage paths for assets with the given role.
        /// Convenience method when you need paths only, not full asset metadata.
        /// 
        /// Examples:
        ///   var symbolPaths = GetStoragePathsByRole(json, EnvelopeRole.Symbol);
        ///   var templatePaths = GetStoragePathsByRole(json, EnvelopeRole.CardTemplate);
        /// </summary>
        public static List<string> GetStoragePathsByRole(string envelopeJson, EnvelopeRole role)
        {
            return GetStoragePathsByRole(envelopeJson, EnvelopeRoleExtensions.ToRoleString(role));
        }

        /// <summary>
        /// Get all storage paths for assets with the given role (string overload).
        /// **Obsolete**: Use GetStoragePathsByRole(string, EnvelopeRole) instead.
        /// </summary>
        public static List<string> GetStoragePathsByRole(string envelopeJson, string role)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(envelopeJson) || string.IsNullOrEmpty(role)) return result;

            try
            {
                var json = JObject.Parse(envelopeJson);
                var assets = json["assets"] as JArray;
                if (assets == null) return result;

                for (int i = 0; i < assets.Count; i++)
                {
                    var asset = assets[i] as JObject;
                    if (asset != null && string.Equals((string?)asset["role"], role, StringComparison.OrdinalIgnoreCase))
                    {
                        var path = (string?)asset["storagePath"];
                        if (!string.IsNullOrEmpty(path))
                        {
                            result.Add(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(null, "[EnvelopeUtility] Failed to parse envelope JSON for role '" + role + "': " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Get auto-detected card template paths from a deck envelope by parsing assets with cardTemplate role.
        /// </summary>
        /// <param name="deckEnvelopeJson">The deck envelope JSON content.</param>
        /// <returns>Set of unique template envelope paths (duplicates removed).</returns>
        public static HashSet<string> GetCardTemplatePaths(string deckEnvelopeJson)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(deckEnvelopeJson)) return paths;

            try
            {
                // First, try to detect from assets with cardTemplate role (canonical source)
                var templatePaths = GetStoragePathsByRole(deckEnvelopeJson, "cardTemplate");
                foreach (var tplPath in templatePaths)
                {
                    // Normalize to envelope file path
                    var envelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(EnvelopePaths.ExtractEnvelopeId(tplPath));
                    paths.Add(envelopePath);
                }

                // Fallback: also check the old cardTemplateReferences format for compatibility
                // (In v4, this may not be present, but we check for backward compatibility)
                var json = JObject.Parse(deckEnvelopeJson);
                var typeData = json["typeData"] as JObject;
                if (typeData != null)
                {
                    var templateRefs = typeData["cardTemplateReferences"] as JArray;
                    if (templateRefs != null)
                    {
                        for (int i = 0; i < templateRefs.Count; i++)
                        {
                            // A non-string element in the array throws on this cast and ends the
                            // loop, keeping the paths gathered so far.
                            var path = (string?)templateRefs[i];
                            if (!string.IsNullOrEmpty(path))
                            {
                                // API paths are case-insensitive; extract and re-normalize to envelope path
                                var envelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(EnvelopePaths.ExtractEnvelopeId(path.Trim()));
                                paths.Add(envelopePath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(null, "[EnvelopeUtility] Failed to get card template paths: " + ex.Message);
            }

            return paths;
        }

        /// <summary>
        /// Get card template paths from a deck envelope — auto-detected (canonical asset)
        /// and manual typeData.cardTemplateReferences combined, de-duplicated by envelope id.
        /// </summary>
        public static HashSet<string> GetCardTemplateReferencePaths(string deckEnvelopeJson)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(deckEnvelopeJson)) return paths;

            try
            {
                // Auto-detected from assets with cardTemplate role (canonical source)
                var assetPaths = GetStoragePathsByRole(deckEnvelopeJson, "cardTemplate");
                foreach (var p in assetPaths)
                {
                    // Normalize to envelope file path
                    var envelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(EnvelopePaths.ExtractEnvelopeId(p));
                    paths.Add(envelopePath);
                }

                // Manual references
                var json = JObject.Parse(deckEnvelopeJson);
                var typeData = json["typeData"] as JObject;
                if (typeData != null)
                {
                    var templateRefs = typeData["cardTemplateReferences"] as JArray;
                    if (templateRefs != null)
                    {
                        for (int i = 0; i < templateRefs.Count; i++)
                        {
                            var p = (string?)templateRefs[i];
                            if (!string.IsNullOrEmpty(p))
                            {
                                // Normalize to canonical envelope id for consistent de-duplication
                                var envelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(EnvelopePaths.ExtractEnvelopeId(p.Trim()));
                                paths.Add(envelopePath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(null, "[EnvelopeUtility] Failed to get card template references: " + ex.Message);
            }

            return paths;
        }

        /// <summary>
        /// Parse key information from an envelope JSON content.
        /// Returns envelope type, name, and description for UI display.
        /// </summary>
        public static EnvelopeInfo GetEnvelopeInfo(string envelopeJson)
        {
            var info = new EnvelopeInfo { IsValid = false };
            if (string.IsNullOrEmpty(envelopeJson))
            {
                info.ErrorMessage = "Empty envelope JSON";
                return info;
            }

            try
            {
                var json = JObject.Parse(envelopeJson);
                info.Filetype = json["filetype"]?.ToString() ?? string.Empty;
                info.Name = json["name"]?.ToString() ?? string.Empty;
                info.Description = json["description"]?.ToString() ?? string.Empty;
                info.Id = json["id"]?.ToString() ?? string.Empty;
                info.IsValid = true;

                // AssetCount counts whatever children "assets" has, including nulls or non-object
                // entries, and throws for a scalar value, which marks the info invalid.
                var assets = json["assets"]?.ToArray();
                info.AssetCount = assets?.Length ?? 0;

                switch (info.Filetype?.ToLower())
                {
                    case "deckcomposer":
                        var templates = GetCardTemplatePaths(envelopeJson);
                        info.TemplateCount = templates.Count;
                        break;

                    case "image":
                        if (assets != null)
                        {
                            // For images the first asset is read whatever its role, which matches
                            // the Original asset only when it was added first, as
                            // CreateImageEnvelope does.
                            var asset = assets.FirstOrDefault();
                            info.ContentType = asset?["contentType"]?.ToString() ?? string.Empty;
                            if (long.TryParse(asset?["byteSize"]?.ToString(), out var size))
                                info.ByteSize = size;
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                info.IsValid = false;
                info.ErrorMessage = ex.Message;
                DLogger.LogWarning(null, "[EnvelopeUtility] Failed to parse envelope info: " + ex.Message);
            }

            return info;
        }

        public class EnvelopeInfo
        {
            public string Filetype { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string Id { get; set; } = string.Empty;
            public int AssetCount { get; set; }
            public int TemplateCount { get; set; }
            public string ContentType { get; set; } = string.Empty;
            public long ByteSize { get; set; }
            public bool IsValid { get; set; }
            public string ErrorMessage { get; set; } = string.Empty;
        }

        /// <summary>
        /// Format envelope info for display in library details panel.
        /// </summary>
        public static string FormatForLibraryDetails(EnvelopeInfo info)
        {
            if (!info.IsValid)
                return $"❌ Error parsing file content";

            switch (info.Filetype?.ToLower())
            {
                case "deckcomposer":
                    return
                        $"[DECK] \"{info.Name}\"\n    Description: {info.Description}\n    Templates: {info.TemplateCount} card template(s)\n    ID: {info.Id}";

                case "cardtemplate":
                    return
                        $"[CARD] \"{info.Name}\"\n    Description: {info.Description}\n    Assets: {info.AssetCount} asset(s)\n    ID: {info.Id}";

                case "image":
                    return
                        $"[IMAGE] \"{info.Name}\"\n    Description: {info.Description}\n    Type: {info.ContentType} ({info.ByteSize} bytes)\n    ID: {info.Id}";

                default:
                    return $"[{info.Filetype?.ToUpper()}] \"{info.Name}\"\n    Description: {info.Description}\n    ID: {info.Id}";
            }
        }

        /// <summary>
        /// Add a card template reference to an existing deck envelope.
        /// This inserts a template path into the deck's typeData.cardTemplateReferences array.
        /// If the template already exists, this is a no-op.
        /// </summary>
        /// <param name="deckEnvelopeJson">The deck envelope JSON content.</param>
        /// <param name="templateEnvelopePath">The template envelope path to add.</param>
        /// <returns>Updated deck envelope JSON with the new template reference, or null if operation fails.</returns>
        public static string? AddTemplateReference(string deckEnvelopeJson, string templateEnvelopePath)
        {
            if (string.IsNullOrEmpty(deckEnvelopeJson) || string.IsNullOrEmpty(templateEnvelopePath)) return null;

            try
            {
                var json = JObject.Parse(deckEnvelopeJson);
                // Normalize template path to by-id form for idempotent comparison
                // (handles dual representations like /api/envelopes/id/{id} and cardtemplate/{id}.file)
                var templateId = EnvelopePaths.ExtractEnvelopeId(templateEnvelopePath);

                // STEP 1: Add to assets with cardTemplate role (canonical source for envelope-based references)
                var assets = json["assets"] as JArray;
                if (assets == null)
                {
                    assets = new JArray();
                    json["assets"] = assets;
                }

                // Check if this template is already in assets by comparing IDs
                bool assetExists = false;
                for (int i = 0; i < assets.Count; i++)
                {
                    var asset = assets[i] as JObject;
                    // The role check here is exact and case-sensitive, unlike the case-insensitive
                    // lookups elsewhere, so "CardTemplate" entries are not seen as duplicates.
                    if (asset == null || (string?)asset["role"] != "cardTemplate") continue;
                    var existingPath = (string?)asset["storagePath"];
                    if (!string.IsNullOrEmpty(existingPath) &&
                        string.Equals(EnvelopePaths.ExtractEnvelopeId(existingPath), templateId, StringComparison.OrdinalIgnoreCase))
                    {
                        assetExists = true;
                        break;
                    }
                }

                if (!assetExists)
                {
                    var templateAsset = new JObject
                    {
                        ["role"] = "cardTemplate",
                        ["contentType"] = "application/json",
                        ["ext"] = "json",
                        ["byteSize"] = 0,
                        ["storagePath"] = templateEnvelopePath
                    };
                    assets.Add(templateAsset);
                }

                // STEP 2: Add to typeData.cardTemplateReferences (v3 backward compatibility)
                var typeData = json["typeData"] as JObject;
                if (typeData == null)
                {
                    typeData = new JObject();
                    json["typeData"] = typeData;
                }

                var templateRefs = typeData["cardTemplateReferences"] as JArray;
                if (templateRefs == null)
                {
                    templateRefs = new JArray();
                    typeData["cardTemplateReferences"] = templateRefs;
                }

                // Check if this template is already referenced by comparing IDs
                // (handles both path formats - in-repo and import)
                bool refExists = false;
                for (int i = 0; i < templateRefs.Count; i++)
                {
                    var existingPath = (string?)templateRefs[i];
                    if (!string.IsNullOrEmpty(existingPath) &&
                        string.Equals(EnvelopePaths.ExtractEnvelopeId(existingPath.Trim()), templateId, StringComparison.OrdinalIgnoreCase))
                    {
                        refExists = true;
                        break;
                    }
                }

                // Add new template reference using ID (canonical form for idempotency)
                if (!refExists)
                {
                    // The bare id is stored, which GetCardTemplatePaths later recomposes into the
                    // envelope path.
                    templateRefs.Add(templateId);
                }

                // Update modifiedAt
                json["modifiedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                return json.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(null, "[EnvelopeUtility] AddTemplateReference failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Add a card template reference to a GenericEnvelope object in-memory.
        /// This is the in-memory version of AddTemplateReference for server processing.
        /// Adds the template to the assets[] array if it is not already there.
        /// </summary>
        /// <param name="envelope">The deck envelope object to modify.</param>
        /// <param name="templateEnvelopePath">The template envelope path to add.</param>
        /// <returns>True if the reference was added or already exists, false if operation failed.</returns>
        public static bool AddTemplateReferenceToEnvelope(GenericEnvelope envelope, string templateEnvelopePath)
        {
            if (envelope == null || string.IsNullOrEmpty(templateEnvelopePath)) return false;

            try
            {
                // Normalize template path to by-id form for idempotent comparison
                var templateId = EnvelopePaths.ExtractEnvelopeId(templateEnvelopePath);

                // Add to assets if not already there (canonical source for envelope-based references)
                if (envelope.assets == null)
                {
                    envelope.assets = Array.Empty<EnvelopeAsset>();
                }

                bool assetExists = false;
                for (int i = 0; i < envelope.assets.Length; i++)
                {
                    var asset = envelope.assets[i];
                    // The role comparison is exact and case-sensitive, so an asset whose role
                    // differs only in case is neither matched nor counted as a duplicate.
                    if (asset == null || asset.role != "cardTemplate") continue;
                    if (!string.IsNullOrEmpty(asset.storagePath) &&
                        string.Equals(EnvelopePaths.ExtractEnvelopeId(asset.storagePath), templateId, StringComparison.OrdinalIgnoreCase))
                    {
                        assetExists = true;
                        break;
                    }
                }

                if (!assetExists)
                {
                    // Add template as an asset (canonical way for v4 envelope-based deck composer)
                    var templateAsset = new EnvelopeAsset
                    {
                        role = "cardTemplate",
                        contentType = "application/json",
                        ext = "json",
                        byteSize = 0,
                        storagePath = templateEnvelopePath
                    };

                    var assetsList = new List<EnvelopeAsset>(envelope.assets);
                    assetsList.Add(templateAsset);
                    envelope.assets = assetsList.ToArray();
                }

                // Update modifiedAt
                envelope.modifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                return true;
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(null,
                    "[EnvelopeUtility] AddTemplateReferenceToEnvelope failed: " + ex.Message);
                return false;
            }
        }

        public static string? RemoveTemplateReference(string deckEnvelopeJson, string templateEnvelopeId)
        {
            if (string.IsNullOrEmpty(deckEnvelopeJson) || string.IsNullOrEmpty(templateEnvelopeId)) return null;

            try
            {
                var json = JObject.Parse(deckEnvelopeJson);
                
                // STEP 1: Remove from assets with cardTemplate role (canonical location where ID is stored)
                var assets = json["assets"] as JArray;
                if (assets != null)
                {
                    // Iterating backwards keeps indexes valid while removing, and every match is
                    // removed, not just the first.
                    for (int i = assets.Count - 1; i >= 0; i--)
                    {
                        var asset = assets[i] as JObject;
                        if (asset == null || (string?)asset["role"] != "cardTemplate") continue;
                        
                        var assetPath = (string?)asset["storagePath"];
                        if (string.IsNullOrEmpty(assetPath)) continue;
                        
                        // Remove if this asset's template ID matches
                        if (string.Equals(EnvelopePaths.ExtractEnvelopeId(assetPath), templateEnvelopeId, StringComparison.OrdinalIgnoreCase))
                        {
                            assets.RemoveAt(i);
                        }
                    }
                }

                // STEP 2: Remove from typeData.cardTemplateReferences if present (v3 backward compat)
                var typeData = json["typeData"] as JObject;
                if (typeData != null)
                {
                    var templateRefs = typeData["cardTemplateReferences"] as JArray;
                    if (templateRefs != null)
                    {
                        for (int i = templateRefs.Count - 1; i >= 0; i--)
                        {
                            // Remove if ID matches (case-insensitive)
                            if (string.Equals(EnvelopePaths.ExtractEnvelopeId((string?)templateRefs[i] ?? ""), templateEnvelopeId, StringComparison.OrdinalIgnoreCase))
                            {
                                templateRefs.RemoveAt(i);
                            }
                        }
                    }
                }

                // The timestamp changes even when no reference matched, so the result always
                // differs from the input.
                json["modifiedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return json.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(null, "[EnvelopeUtility] RemoveTemplateReference failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Remove a card template reference from a GenericEnvelope object in-memory.
        /// Inverse of AddTemplateReferenceToEnvelope.
        /// </summary>
        public static bool RemoveTemplateReferenceFromEnvelope(GenericEnvelope envelope, string templateEnvelopePath)
        {
            if (envelope == null || string.IsNullOrEmpty(templateEnvelopePath)) return false;
            try
            {
                var templateId = EnvelopePaths.ExtractEnvelopeId(templateEnvelopePath);

                // Returns false for an empty deck, matching the case where the template was simply
                // not present.
                if (envelope.assets == null || envelope.assets.Length == 0)
                {
                    return false;
                }

                bool removed = false;
                var assetsList = new List<EnvelopeAsset>(envelope.assets);
                for (int i = assetsList.Count - 1; i >= 0; i--)
                {
                    var asset = assetsList[i];
                    if (asset == null || asset.role != "cardTemplate") continue;
                    if (string.IsNullOrEmpty(asset.storagePath)) continue;
                    if (string.Equals(EnvelopePaths.ExtractEnvelopeId(asset.storagePath), templateId, StringComparison.OrdinalIgnoreCase))
                    {
                        assetsList.RemoveAt(i);
                        removed = true;
                    }
                }
                // The assets array and modifiedAt change only when something was removed, unlike
                // the JSON form.
                if (removed)
                {
                    envelope.assets = assetsList.ToArray();
                    envelope.modifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                }
                return removed;
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(null, "[EnvelopeUtility] RemoveTemplateReferenceFromEnvelope failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Update envelope name and/or description.
        /// </summary>
        public static string? UpdateEnvelopeMetadata(string envelopeJson, string? newName = null,
            string? newDescription = null)
        {
            if (string.IsNullOrEmpty(envelopeJson)) return null;

            try
            {
                var json = JObject.Parse(envelopeJson);

                // An empty or null value leaves the field unchanged, so a name or description
                // cannot be cleared through this method.
                if (!string.IsNullOrEmpty(newName))
                    json["name"] = newName;

                if (!string.IsNullOrEmpty(newDescription))
                    json["description"] = newDescription;

                json["modifiedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return json.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(null, "[EnvelopeUtility] UpdateEnvelopeMetadata failed: " + ex.Message);
                return null;
            }
        }
    }
}
