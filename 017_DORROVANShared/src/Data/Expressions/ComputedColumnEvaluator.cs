/*
 * Fills the computed cells of generated rows by evaluating each output binding's formula for every
 * row and writing a CellValue into row.Cells under the binding id. Bindings are processed in the
 * order returned by FormulaDependencyMap.TopoSort, which works on a dependency map built from the
 * same config and manifest. As a result, when a formula names another computed column's keyword,
 * ExpressionContext.ResolveKeywordRef finds that column's cell already written when it scans the
 * row. Formulas are parsed through one static ExpressionCache shared by every call and evaluated
 * by ExpressionEvaluator in a fresh ExpressionContext per row. ResolveFormulaResult then maps each
 * result onto the target keyword's value pool.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Evaluates computed columns after kw_ populate.
    /// Uses formula dependency analysis (not reading-order) for evaluation order.
    /// </summary>
    public static class ComputedColumnEvaluator
    {
        /// <summary>
        /// Keyed only by formula text, so bindings with identical formulas share one parse; entries
        /// remain until InvalidateCache clears them.
        /// </summary>
        private static readonly ExpressionCache s_Cache = new ExpressionCache();

        /// <summary>
        /// Evaluate all computed columns for the given generated rows.
        /// Two paths: template-level bindings (formula from deck/template tree)
        /// and per-row overrides (CubeBag/PiledBag with individual formulas).
        /// Must be called AFTER kw_ population and BEFORE tos/position/label resolution.
        /// </summary>
        public static void EvaluateComputedColumns(
            List<GeneratedRow> rows,
            List<string> outputBindingIds,
            SpreadsheetConfig config,
            KeywordManifest manifest)
        {
            // Any missing input makes the whole call a no-op, leaving every row's cells as they
            // were.
            if (rows == null || rows.Count == 0 || outputBindingIds == null ||
                config == null || manifest == null)
                return;

            // Build known keywords set for parser validation
            var knownKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A manifest with no keyword list still yields an empty set, which is passed to the
            // parser; null entries and empty names are skipped.
            if (manifest.Keywords != null)
            {
                foreach (var kw in manifest.Keywords)
                {
                    if (!string.IsNullOrEmpty(kw?.Name))
                        knownKeywords.Add(kw.Name);
                }
            }

            // Build dependency graph and topologically sort
            var depMap = FormulaDependencyMap.BuildDepMap(outputBindingIds, config, manifest, s_Cache);
            // The second output of TopoSort is discarded; only the returned order is used, and it
            // decides which columns are written into row.Cells first.
            var sortedBindingIds = FormulaDependencyMap.TopoSort(outputBindingIds, depMap, out _);

            // Pre-parse template-level formulas
            foreach (var bindingId in sortedBindingIds)
            {
                // Ids that are empty or have no binding in the config are skipped and produce no
                // cells.
                if (string.IsNullOrEmpty(bindingId)) continue;
                var binding = config.GetBinding(bindingId);
                if (binding == null) continue;

                bool templateFormula = binding.IsComputed;
                bool hasCellFormulas = binding.HasCellFormulas;
                // A binding is touched only if it has a template formula or per-row cell formulas;
                // other bindings keep their generated cells.
                if (!templateFormula && !hasCellFormulas) continue;

                ParseResult templateAst = null;
                string templateParseError = null;
                string templateErrorCode = null;
                // The template formula is parsed once per binding, not per row. An IsComputed
                // binding with empty formula text leaves templateAst null, and its rows are
                // skipped below unless they carry their own cell formula.
                if (templateFormula && !string.IsNullOrEmpty(binding.Formula))
                {
                    templateAst = s_Cache.GetOrParse(binding.Formula, knownKeywords);
                    if (!templateAst.Success)
                    {
                        // Code and message are captured once so every row that falls back to this
                        // failed template receives the same error cell.
                        templateErrorCode = templateAst.Error?.Code ?? ExpressionError.ERR_PARSE;
                        templateParseError = templateAst.Error?.Message ?? "Parse error";
                    }
                }

                // Looked up once per binding and may be null; a null target means results are
                // never matched to a pool value and are stored as raw text.
                var targetKeyword = manifest.GetKeyword(binding.KeywordId);

                // Rows are visited in list order, and each row's index goes into its context, so
                // position can change a result (ResolveKeywordRef wraps selections by RowIndex).
                for (int rowIdx = 0; rowIdx < rows.Count; rowIdx++)
                {
                    var row = rows[rowIdx];

                    // Determine effective formula for this row:
                    // per-row override (CubeBag/PiledBag) > template formula
                    string cellFormula = binding.GetCellFormulaForRow(rowIdx, row.RowKey);

                    // Per-row formula override takes precedence over template
                    if (!string.IsNullOrEmpty(cellFormula))
                    {
                        // Parse the per-row formula (cache-aware)
                        var cellAst = s_Cache.GetOrParse(cellFormula, knownKeywords);
                        if (!cellAst.Success)
                        {
                            // A per-row parse failure writes an error cell flagged IsCellFormula
                            // and skips evaluation. ComputedRaw holds the message, which
                            // ResolveKeywordRef later passes on as an error to formulas that read
                            // this cell.
                            row.Cells[bindingId] = new CellValue
                            {
                                BindingId = bindingId,
                                IsComputed = true,
                                IsCellFormula = true,
                                ErrorCode = cellAst.Error?.Code ?? ExpressionError.ERR_PARSE,
                                ComputedRaw = cellAst.Error?.Message ?? "Parse error"
                            };
                            continue;
                        }

                        // A new context per row keeps LET scopes from leaking between rows;
                        // RowQuantity keeps its default of 1 here, so a Quantity reference
                        // resolves to 1.
                        var ctx = new ExpressionContext
                        {
                            Row = row,
                            RowIndex = rowIdx,
                            TotalRows = rows.Count,
                            Config = config,
                            Manifest = manifest
                        };

                        var cellResult = ExpressionEvaluator.Evaluate(cellAst.Expression, ctx);
                        
                        // Set after resolution because ResolveFormulaResult receives no
                        // information about which formula path produced the value.
                        var cellCv = ResolveFormulaResult(cellResult, binding, targetKeyword);
                        cellCv.IsCellFormula = true;
                        row.Cells[bindingId] = cellCv;
                    }
                    else if (templateFormula)
                    {
                        // Use template formula
                        if (templateAst != null && !templateAst.Success)
                        {
                            // A failed template parse gives every row without its own cell formula
                            // the stored error; this check must precede the null check, since a
                            // failed parse leaves templateAst non-null.
                            row.Cells[bindingId] = new CellValue
                            {
                                BindingId = bindingId,
                                IsComputed = true,
                                ErrorCode = templateErrorCode,
                                ComputedRaw = templateParseError
                            };
                            continue;
                        }

                        // No template formula text was present, so this row's existing cell is
                        // left untouched.
                        if (templateAst == null) continue;

                        var ctx = new ExpressionContext
                        {
                            Row = row,
                            RowIndex = rowIdx,
                            TotalRows = rows.Count,
                            Config = config,
                            Manifest = manifest
                        };

                        var result = ExpressionEvaluator.Evaluate(templateAst.Expression, ctx);
                        
                        var templateCv = ResolveFormulaResult(result, binding, targetKeyword);
                        row.Cells[bindingId] = templateCv;
                    }
                }
            }
        }

        /// <summary>
        /// Invalidate the parse cache. Call when deck structure changes
        /// (keyword added/removed, formula edited, keyword renamed).
        /// </summary>
        public static void InvalidateCache()
        {
            // Clears every cached parse; each formula is parsed again the next time it is used.
            s_Cache.InvalidateAll();
        }

        /// <summary>
        /// Helper to resolve evaluation result into a CellValue.
        /// </summary>
        private static CellValue ResolveFormulaResult(
            ExpressionValue result,
            KeywordBinding binding,
            KeywordEntry targetKeyword)
        {
            // An error result keeps its code, short label and message in ErrorCode, ComputedRaw
            // and ComputedLabel. ResolveKeywordRef rebuilds an ExpressionError from those three
            // fields when another formula reads this cell.
            if (result.IsError)
            {
                return new CellValue
                {
                    BindingId = binding.BindingId,
                    IsComputed = true,
                    ErrorCode = result.ErrorInfo?.Code ?? "ERR",
                    ComputedRaw = result.ErrorInfo?.ShortLabel ?? "Error",
                    ComputedLabel = result.ErrorInfo?.Message ?? "Error"
                };
            }
            
            // A null result becomes an IsNull cell with no value id, which ResolveKeywordRef reads
            // back as a null value rather than as empty text.
            if (result.IsNull)
            {
                return new CellValue
                {
                    BindingId = binding.BindingId,
                    KeywordValueId = null,
                    IsComputed = true,
                    IsNull = true,
                };
            }

            string rawResult;
            string labelResult = null;

            // A keyword-valued result whose id already exists in the target pool is stored by id,
            // linking the cell directly to that pool value.
            if (result.Kind == ExpressionValueKind.KeywordValue && result.KVValue != null)
            {
                // Check if this keyword value already belongs to the target keyword pool
                if (targetKeyword != null && targetKeyword.GetValue(result.KVValue.Id) != null)
                {
                    return new CellValue
                    {
                        BindingId = binding.BindingId,
                        KeywordValueId = result.KVValue.Id,
                        IsComputed = true
                    };
                }

                // Otherwise its raw text and label are kept, so the raw-matching step below can
                // still try the target pool.
                rawResult = result.KVValue.Raw ?? "";
                labelResult = result.KVValue.Label;
            }
            else
            {
                // Non-keyword results are converted with AsString, and that text is what gets
                // matched and stored.
                rawResult = result.AsString();
            }

            // Try to resolve raw against the target keyword pool
            if (targetKeyword != null)
            {
                // If FindByRaw finds a pool value for the result text, the cell stores that
                // value's id and no raw text.
                var matchedValue = targetKeyword.FindByRaw(rawResult);
                if (matchedValue != null)
                {
                    return new CellValue
                    {
                        BindingId = binding.BindingId,
                        KeywordValueId = matchedValue.Id,
                        IsComputed = true
                    };
                }
            }

            // With no match, the cell keeps the text as ComputedRaw with a null value id, the
            // shape ResolveKeywordRef treats as raw-as-value. The label falls back to the raw text
            // when the result had none.
            return new CellValue
            {
                BindingId = binding.BindingId,
                KeywordValueId = null,
                ComputedRaw = rawResult,
                ComputedLabel = labelResult ?? rawResult,
                IsComputed = true
            };
        }
    }
}
