using System;
using System.Text;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// What reading a playfield definition produced, and where from. Succeeded is the gate:
    /// anything else leaves the caller's display playing in this session instead of being
    /// replaced. The fields beyond Json and DefRowMissing exist to be logged: a recovery is
    /// a repair to investigate - the server-side assert on the device's row has its own log
    /// record - and a failure carries the server's reason to the players in the ticker.
    /// Json is null on every failure, so Succeeded is the one test.
    /// </summary>
    public readonly struct PlayfieldDefinitionRead
    {
        /// <summary>
        /// Null exactly when the read failed, which is what Succeeded tests.
        /// </summary>
        public string Json { get; init; }

        /// <summary>The device's row had no definition (empty path): nothing to repair, just the
        /// envelope's absent asset - the id bound on the device is the envelope id, so the same
        /// row is the one that would be written. That absence, files at the store name but unable
        /// to be read (not missing, not a row saying they are), and falling back below is two
        /// causes with one symptom: the ERROR record says corrupted when the file may never have
        /// been written, so the record stands on the fallback producing an asset, not the row being defective.</summary>
        public bool DefRowMissing { get; init; }

        /// <summary>Resolved from the project's own envelope-def file because the device's
        /// row was missing or its content wasn't readable. The console-export fallback's
        /// counterpart for envelopes: a single read failing shouldn't lose a reference the
        /// project still has. A failed one is found the same way, because the server's
        /// assert talks on every broadcast - the next re-instantiation rechecks it.</summary>
        public bool RecoveredFromCache { get; init; }

        /// <summary>The path the recovered content came from - logging points at it.</summary>
        public string FallbackPath { get; init; }

        /// <summary>Why the fallback read failed. Non-null marks both a failure and the reason.</summary>
        public string FallbackError { get; init; }

        /// <summary>
        /// The single success test: every failure path below leaves Json null.
        /// </summary>
        public bool Succeeded => Json != null;
    }

    /// <summary>
    /// Resolving a playfield's definition to its content: the definition row first (the callback
    /// reads the device by that path), then the envelope-def file the project carries for the same
    /// definition id - the fallback this class exists for - because a playfield's definition is
    /// referenced only by that row, so losing it would lose the playfield outright rather than one
    /// of many references the way a deck or die loses. The fallback reads any file that opens; a
    /// corrupt file yields non-JSON the compile rejects and the in-session display keeps playing.
    /// Pure apart from the two callbacks (the device's by-path read and the project's;
    /// <paramref name="readLastKnownGood"/> may be null when there is no project).
    /// </summary>
    public static class PlayfieldDefinitionReader
    {
        /// <summary>
        /// Order is fixed: the row path via readByStorePath first, then readLastKnownGood on the
        /// fallback path; the second callback runs only if the first yields null.
        /// </summary>
        public static async Task<PlayfieldDefinitionRead> ReadAsync(string defRowAssetPath,
            string playfieldEnvelopeId, Func<Task<string>> readByStorePath, Func<string, Task<byte[]>> readLastKnownGood)
        {
            // Only this callback is required; readLastKnownGood may be null and then simply
            // disables the fallback.
            if (readByStorePath == null) throw new ArgumentNullException(nameof(readByStorePath));

            // An empty or null row path skips readByStorePath entirely rather than calling it with
            // nothing to read.
            bool defRowMissing = string.IsNullOrEmpty(defRowAssetPath);
            string fromRow = defRowMissing ? null : await readByStorePath();
            // An empty string from the row still counts as success here; only null falls through
            // to the fallback.
            if (fromRow != null) return new PlayfieldDefinitionRead { Json = fromRow, DefRowMissing = defRowMissing };

            // With no row at all, there is no client path to read from but the fallback, so that
            // is what gets logged too - the same name the envelope-def file is stored under, which
            // an absent row's missing Path makes exactly (EnvelopePaths.ComposePlayfieldDefinitionPath).
            string fallbackPath = defRowMissing ? EnvelopePaths.ComposePlayfieldDefinitionPath(playfieldEnvelopeId ?? string.Empty) : defRowAssetPath;

            // No fallback callback, or no path to give it, returns a plain failure with
            // FallbackPath and FallbackError both null.
            if (readLastKnownGood == null || string.IsNullOrEmpty(fallbackPath)) return new PlayfieldDefinitionRead { DefRowMissing = defRowMissing };

            try
            {
                var bytes = await readLastKnownGood(fallbackPath);
                // Bytes decode as UTF-8; null or zero-length bytes are treated the same as an
                // unreadable file.
                string fromFile = bytes != null && bytes.Length > 0 ? Encoding.UTF8.GetString(bytes) : null;
                // A whitespace-only file is a failure with its path recorded but no error, so
                // FallbackError null does not imply the fallback was never tried.
                if (string.IsNullOrWhiteSpace(fromFile)) return new PlayfieldDefinitionRead { DefRowMissing = defRowMissing, FallbackPath = fallbackPath };
                return new PlayfieldDefinitionRead { Json = fromFile, DefRowMissing = defRowMissing, RecoveredFromCache = true, FallbackPath = fallbackPath };
            }
            catch (Exception cacheEx)
            {
                // Any exception from the fallback callback becomes data, e.g. "IOException:
                // <message>", so this method never throws past the argument check.
                return new PlayfieldDefinitionRead { DefRowMissing = defRowMissing, FallbackPath = fallbackPath, FallbackError = cacheEx.GetType().Name + ": " + cacheEx.Message };
            }
        }
    }
}
