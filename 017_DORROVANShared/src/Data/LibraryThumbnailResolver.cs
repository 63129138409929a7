using System;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Logging;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Unified thumbnail resolution from LibraryItem envelopes.
    /// Provides clean abstraction for thumbnail loading without direct file access.
    /// plugins should use this instead of parsing envelopes manually.
    /// </summary>
    public static class LibraryThumbnailResolver
    {
        /// <summary>
        /// Determine if we should load a thumbnail or real asset data.
        /// - File entries (xxx.file) need thumbnail preview
        /// - Card instance entries (xxx.cardInstance.json) need thumbnail preview
        /// </summary>
        public static bool ShouldLoadThumbnail(string itemType, string itemId)
        {
            // Null or empty ids never get a thumbnail, even for folders.
            if (string.IsNullOrEmpty(itemId))
            {
                return false;
            }
            
            // Folder types
            if (itemType == "folder")
                return true;

            if (itemId.EndsWith(".file", StringComparison.OrdinalIgnoreCase))
                return true;

            if (itemId.EndsWith(".cardInstance.json", StringComparison.OrdinalIgnoreCase))
                return true;

            // Direct image assets can be loaded as their own thumbnails
            if (IsDirectImageAsset(itemType, itemId))
                return true;

            // Direct SVG assets can be loaded as their own thumbnails
            if (IsDirectSVGAsset(itemType, itemId))
                return true;
            
            return false;
        }

        /// <summary>
        /// Attempts to detect MIME type from raw byte content.
        /// Analyzes actual content rather than relying on title or coming in with any type preference.
        /// </summary>
        public static string DetectMimeType(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                // Empty or null input is reported as PNG rather than as unknown.
                return "image/png"; // Default fallback
            }

            // Any data starting with '<' counts as SVG, including other XML or HTML.
            if (bytes[0] == '<')
            {
                return "image/svg+xml";
            }
            
            // Only the first two bytes are compared, though at least three are required.
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            {
                return "image/jpeg";
            }
            
            if (bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 0x50)
            {
                return "image/png";
            }
            
            // WebP is checked last; anything not matched falls back to PNG.
            if (AtlasInfo.LooksLikeWebP(bytes))
            {
                return "image/webp";
            }

            return "image/png";
        }

        /// <summary>
        /// Check if a library item should have its thumbnail resolved.
        /// Only .file entries contain actual asset data that can be resolved.
        /// </summary>
        public static bool ShouldLoadThumbnail(LibraryItem item)
        {
            if (item == null)
                return false;

            // Folder types
            if (item.Type == "folder")
                return true;

            // Only .file entries contain asset envelopes that can be resolved
            if (item.Id.EndsWith(".file", StringComparison.OrdinalIgnoreCase))
                return true;

            // Also check direct image assets (may not have _file extension)
            if (IsDirectImageAsset(item.Type, item.Id))
                return true;

            // Also check direct SVG assets (may not have _file extension)
            if (IsDirectSVGAsset(item.Type, item.Id))
                return true;

            return false;
        }

        /// <summary>
        /// Check if an item is a direct image asset (not an envelope)
        /// Direct image assets have type="image" and end with actual image extensions (no _file)
        /// </summary>
        public static bool IsDirectImageAsset(string itemType, string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return false;
            }

            var normalizedType = itemType?.ToLowerInvariant() ?? "";
            var normalizedId = itemId.ToLowerInvariant();

            // Direct image assets are not file envelopes (don't end with _file)
            // They have asset types like "image" and end with actual image extensions
            return normalizedType == "image" &&
                   !normalizedId.EndsWith(".file") &&
                   (normalizedId.EndsWith(".png") || normalizedId.EndsWith(".jpg") || normalizedId.EndsWith(".jpeg"));
        }

        /// <summary>
        /// Check if an item is a direct SVG asset (not an envelope)
        /// Direct SVG assets have type="svg" or "image" and end with .svg (no _file)
        /// </summary>
        public static bool IsDirectSVGAsset(string itemType, string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return false;
            }

            var normalizedType = itemType?.ToLowerInvariant() ?? "";
            var normalizedId = itemId.ToLowerInvariant();

            // Direct SVG assets are not file envelopes (don't end with _file)
            // They have asset types like "svg" or "image" and end with .svg
            if (normalizedType == "svg" || normalizedType == "image")
            {
                if (normalizedId.EndsWith(".svg"))
                {
                    // Always true once the id ends with .svg, since it cannot also end with .file.
                    return !normalizedId.EndsWith(".file");
                }
            }

            return false;
        }

        /// <summary>
        /// Extract thumbnail path from envelope JSON string.
        /// Tries selected thumbnail first, then looks for original asset path if envelopeId indicates an asset.
        /// </summary>
        public static string ResolveThumbnailPathFromEnvelope(string envelopeJson, string envelopeId = null)
        {
            if (string.IsNullOrEmpty(envelopeJson))
            {
                return null;
            }

            try
            {
                var envelope = JsonConvert.DeserializeObject<EnvelopeUtility.GenericEnvelope>(envelopeJson);
                if (envelope == null)
                {
                    return null;
                }

                // First try the selected thumbnail path
                if (!string.IsNullOrEmpty(envelope.thumbnailPath))
                {
                    // A preset thumbnailPath always wins over any asset fallback below.
                    return envelope.thumbnailPath;
                }

                // If not found and we have an envelopeId, check if it's an asset file that should fall back to original
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    // For assets (.image.file, .symbol.file), fall back to original asset path
                    var normalizedEnvelopeId = envelopeId.ToLowerInvariant();
                    // The first asset whose role is original is returned, even if its storagePath
                    // is null or empty.
                    if ((normalizedEnvelopeId.EndsWith(".image.file") || normalizedEnvelopeId.EndsWith(".symbol.file")) && envelope.assets != null)
                    {
                        foreach (var asset in envelope.assets)
                        {
                            if (asset.role != null && asset.role.ToLowerInvariant() == "original")
                            {
                                return asset.storagePath;
                            }
                        }
                    }
                    
                    // For card templates, check for thumbnail asset when no preselected thumbnail path
                    if (normalizedEnvelopeId.EndsWith(".cardtemplate.file") && envelope.assets != null)
                    {
                        foreach (var asset in envelope.assets)
                        {
                            if (asset.role != null && asset.role.ToLowerInvariant() == "thumbnail" && !string.IsNullOrEmpty(asset.storagePath))
                            {
                                return asset.storagePath;
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                DLogger.LogError(typeof(LibraryThumbnailResolver), 
                    $"[LibraryThumbnailResolver] Error parsing envelope JSON: {ex.Message}");
                // Invalid JSON gives null, just like a missing thumbnail, so callers cannot tell
                // the two apart.
                return null;
            }
        }

        /// <summary>
        /// Extract front image path from card instance JSON string.
        /// </summary>
        public static string ResolveFrontImagePathFromCardInstance(string cardInstanceJson)
        {
            if (string.IsNullOrEmpty(cardInstanceJson))
            {
                return null;
            }

            try
            {
                var jobj = Newtonsoft.Json.Linq.JObject.Parse(cardInstanceJson);
                // The key lookup is case-sensitive; a missing key or a non-object root gives null.
                var frontImagePath = jobj["FrontImagePath"]?.ToString();
                return string.IsNullOrEmpty(frontImagePath) ? null : frontImagePath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Check if a filepath represents an image file based on extension
        /// </summary>
        public static bool IsImagePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            var extension = filePath.ToLowerInvariant();
            // Matches the whole path's end, so "a.png.bak" is not an image but "x.png" with any
            // folder is.
            return extension.EndsWith(".png") ||
                   extension.EndsWith(".jpg") ||
                   extension.EndsWith(".jpeg") ||
                   extension.EndsWith(".svg") ||
                   extension.EndsWith(".gif") ||
                   extension.EndsWith(".webp");
        }
    }
}
