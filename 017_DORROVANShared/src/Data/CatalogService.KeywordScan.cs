/*
 * Two read-only scans walk one catalog's folder manifest and gather what keyword usage needs. Each
 * scan fetches the keyword manifest first, then the folder manifest, then visits the assets one at
 * a time in manifest order. EnvelopePaths.GetEnvelopeType sorts each asset, and the scan loads
 * only card templates and deck composers. A failed keyword manifest or a bad asset is reported
 * through the optional onPartialFailure callback, and the scan goes on. A missing folder manifest
 * ends the scan early, returning whatever keywords were loaded. BuildKeywordScanContextAsync fills
 * an AssetUsageScanContext with templates and decks, while BuildKeywordFormulaRefIndexAsync feeds
 * only decks into a KeywordFormulaRefIndex and honours a cancellation token.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DORROVAN.Shared.Diagnostics;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Loads the formula keyword manifest, the folder manifest, and the content of every
        /// card template / deck composer in the catalog — everything the keyword memo engine
        /// needs to attribute keyword usage. Read-only; never triggers scan writes.
        /// </summary>
        public async Task<AssetUsageScanContext> BuildKeywordScanContextAsync(
            string catalogUid,
            Action<string>? onPartialFailure = null)
        {
            // The context carries the catalog uid even when it comes back empty, so a null or
            // empty uid yields an empty context instead of an error.
            var ctx = new AssetUsageScanContext { CatalogUid = catalogUid };
            if (string.IsNullOrEmpty(catalogUid))
                return ctx;

            var keywordManifestResult = await RequestKeywordManifestAsync(catalogUid, RequestPriority.Medium)
                .ConfigureAwait(false);
            // A failed keyword manifest is not fatal: Keywords is left unset, the error text goes
            // to the callback, and template and deck usage is still gathered.
            if (keywordManifestResult.IsSuccess)
                ctx.Keywords = keywordManifestResult.Value;
            else
                onPartialFailure?.Invoke("keyword manifest: " + keywordManifestResult.Error);

            var folderManifest = await GetFolderManifestAsync(catalogUid).ConfigureAwait(false);
            // A null manifest and a manifest with a null asset list are treated alike and end the
            // scan before any asset is loaded.
            if (folderManifest?.folderAssets == null)
            {
                onPartialFailure?.Invoke("folder manifest could not be read — no usage available");
                return ctx;
            }

            foreach (var asset in folderManifest.folderAssets)
            {
                var path = asset?.assetPath;
                // Null entries, entries without a path, and entries whose folderUid is the
                // "__deleted__" marker are skipped quietly, with no callback and no counter.
                if (asset == null || string.IsNullOrEmpty(path) || asset.folderUid == "__deleted__")
                    continue;

                // The try wraps both classification and loading, so an exception from one asset is
                // logged and reported by its path, and the loop moves on to the next asset.
                try
                {
                    var envelopeType = EnvelopePaths.GetEnvelopeType(path);
                    // Paths that are not recognised as envelopes are skipped here. Envelope types
                    // other than the two cases below match no case and are skipped as well.
                    if (envelopeType == null)
                        continue;

                    switch (envelopeType.Value)
                    {
                        case EnvelopeType.CardTemplate:
                        {
                            var result = await RequestCardTemplateAsync(catalogUid, path, RequestPriority.Medium)
                                .ConfigureAwait(false);
                            // A successful request whose Definition is null counts as a failure,
                            // so every added entry has a usable Definition.
                            if (result.IsSuccess && result.Value.Definition != null)
                            {
                                // The display name comes from the envelope when it has one;
                                // CardName is used only when Envelope or its name is null.
                                ctx.CardTemplates.Add(new ScannedDefinition
                                {
                                    EnvelopePath = path,
                                    Name = result.Value.Envelope?.name ?? result.Value.Definition.CardName,
                                    Definition = result.Value.Definition
                                });
                                PerfDiag.Count("scan.templatesLoaded");
                            }
                            else
                            {
                                // The callback gets only a prefix and the path, not the request's
                                // error text.
                                onPartialFailure?.Invoke("card template " + path);
                                PerfDiag.Count("scan.partialFailures");
                            }
                            break;
                        }
                        case EnvelopeType.DeckComposer:
                        {
                            var deck = await LoadDeckDefinitionAsync(catalogUid, path).ConfigureAwait(false);
                            if (deck != null)
                            {
                                ctx.Decks.Add(new ScannedDeck { EnvelopePath = path, Name = deck.DeckName, Deck = deck });
                                PerfDiag.Count("scan.decksLoaded");
                            }
                            else
                            {
                                onPartialFailure?.Invoke("deck " + path);
                                PerfDiag.Count("scan.partialFailures");
                            }
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Here the callback gets the bare path with no prefix, and no scan counter is
                    // bumped.
                    DLogger.LogWarning(this, "[KeywordScan] skipping " + path + ": " + ex.Message);
                    onPartialFailure?.Invoke(path);
                }
            }

            return ctx;
        }

        /// <summary>
        /// Builds the project-wide <see cref="KeywordFormulaRefIndex"/> — every deck's
        /// formula references plus the keyword list — in ONE pass over the catalog, bounded by
        /// <paramref name="cancellationToken"/>.
        ///
        /// Differs from <see cref="BuildKeywordScanContextAsync"/>: decks are loaded through
        /// <see cref="LoadDeckDefinitionAsync"/> with the cancellation token, and card
        /// templates are skipped entirely.
        /// </summary>
        public async Task<KeywordFormulaRefIndex> BuildKeywordFormulaRefIndexAsync(
            string catalogUid,
            Action<string>? onPartialFailure = null,
            CancellationToken cancellationToken = default)
        {
            var index = new KeywordFormulaRefIndex();
            if (string.IsNullOrEmpty(catalogUid))
                return index;

            var keywordManifestResult = await RequestKeywordManifestAsync(catalogUid, RequestPriority.Medium)
                .ConfigureAwait(false);
            if (keywordManifestResult.IsSuccess)
                index.Keywords = keywordManifestResult.Value;
            else
                onPartialFailure?.Invoke("keyword manifest: " + keywordManifestResult.Error);

            // This check runs after the keyword request, so a cancellation raised during that
            // request stops the method before the folder manifest is fetched. It throws
            // OperationCanceledException to the caller.
            cancellationToken.ThrowIfCancellationRequested();

            var folderManifest = await GetFolderManifestAsync(catalogUid).ConfigureAwait(false);
            if (folderManifest?.folderAssets == null)
            {
                onPartialFailure?.Invoke("folder manifest could not be read — no usage available");
                return index;
            }

            foreach (var asset in folderManifest.folderAssets)
            {
                // The check runs at the top of every iteration, including ones that are skipped
                // later, so cancellation is seen between assets even when nothing loads.
                cancellationToken.ThrowIfCancellationRequested();

                var path = asset?.assetPath;
                if (asset == null || string.IsNullOrEmpty(path) || asset.folderUid == "__deleted__")
                    continue;

                // Classification sits outside any try here, so an exception from GetEnvelopeType
                // reaches the caller instead of being reported as a partial failure.
                var envelopeType = EnvelopePaths.GetEnvelopeType(path);
                if (envelopeType == null)
                    continue;

                switch (envelopeType.Value)
                {
                    case EnvelopeType.CardTemplate:
                        // Card templates are not fetched by this builder.
                        PerfDiag.Count("scan.templatesSkipped");
                        // Templates are only counted, so the index's keyword usage comes from
                        // decks alone.
                        break;
                    case EnvelopeType.DeckComposer:
                        try
                        {
                            // The token is passed into the deck load as well, so cancellation can
                            // also interrupt a load that is already running.
                            var deck = await LoadDeckDefinitionAsync(catalogUid, path, cancellationToken)
                                .ConfigureAwait(false);
                            if (deck != null)
                            {
                                index.AddDeck(deck);
                                PerfDiag.Count("scan.decksLoaded");
                            }
                            else
                            {
                                onPartialFailure?.Invoke("deck " + path);
                                PerfDiag.Count("scan.partialFailures");
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // The rethrow keeps cancellation from falling into the general catch
                            // below, where it would be logged and reported as a skipped asset.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            DLogger.LogWarning(this, "[KeywordScan] skipping " + path + ": " + ex.Message);
                            onPartialFailure?.Invoke(path);
                            // Unlike the context builder, this catch also increments
                            // scan.partialFailures.
                            PerfDiag.Count("scan.partialFailures");
                        }
                        break;
                }
            }

            return index;
        }
    }
}
