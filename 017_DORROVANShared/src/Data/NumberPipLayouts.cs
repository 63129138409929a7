namespace DORROVAN.Shared.Data
{
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// Central abstraction for "number-pip" tile layouts (renderer-agnostic).
	/// This class defines how number pips are positioned on the tile,
	/// but does NOT know anything about XAML, RectTransforms or other Unity UI details.
	/// </summary>
	public static class NumberPipLayouts
	{
		/// <summary>
		/// Identifiers are matched after trimming and ignoring case, so these constants are the
		/// canonical spellings but not the only accepted ones.
		/// </summary>
		public const string kPokerLayoutId = "Poker";
		public const string kDiceLayoutId = "Dice";
		public const string kRowLayoutId = "Row";
		public const string kColumnLayoutId = "Column";
		public const string kPyramidLayoutId = "Pyramid";
		public const string kHorizontalLayoutId = "Horizontal";
		public const string kVerticalLayoutId = "Vertical";

		/// <summary>
		/// Returns true if the layoutId refers to Row, Horizontal, Column, or Vertical layout
		/// (case-insensitive with trim). These layouts use maxSymbols (N) from Settings.
		/// </summary>
		public static bool IsRowOrColumnLayout(string layoutId)
		{
			// A null, empty or whitespace-only id is never a row or column layout.
			if (string.IsNullOrEmpty(layoutId)) return false;
			string trimmed = layoutId.Trim();
			if (trimmed.Length == 0) return false;
			return string.Equals(trimmed, kRowLayoutId, System.StringComparison.OrdinalIgnoreCase)
				|| string.Equals(trimmed, kHorizontalLayoutId, System.StringComparison.OrdinalIgnoreCase)
				|| string.Equals(trimmed, kColumnLayoutId, System.StringComparison.OrdinalIgnoreCase)
				|| string.Equals(trimmed, kVerticalLayoutId, System.StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns true if the layoutId is Pyramid (case-insensitive with trim).
		/// </summary>
		public static bool IsPyramidLayout(string layoutId)
		{
			if (string.IsNullOrEmpty(layoutId)) return false;
			string trimmed = layoutId.Trim();
			if (trimmed.Length == 0) return false;
			return string.Equals(trimmed, kPyramidLayoutId, System.StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns true for layouts that use PipSize dynamically (Row, Column, Pyramid).
		/// For these layouts, changing PipSize affects both pip size and grid positions.
		/// </summary>
		public static bool UsesAdditiveLayout(string layoutId)
		{
			// Poker, Dice and unknown ids return false here, so callers keep them on the
			// fixed-coordinate path.
			return IsRowOrColumnLayout(layoutId) || IsPyramidLayout(layoutId);
		}

		/// <summary>
		/// Retrieves placements for a specific layout and input value without dynamic sizing.
		/// Fixed layouts (Poker, Dice) use their trimmed, case-insensitive switch.
		/// Row/Column/Pyramid return default grid placements using a 0.18 pip scale
		/// (legacy path - without settings, uses old behavior).
		/// </summary>
		/// <param name="layoutId">The requested layout identifier (case-insensitive, trimmed).</param>
		/// <param name="value">The input value to map into pip placements.</param>
		/// <param name="placements">The resulting placements, never null when returning true.</param>
		/// <returns>True if placements are available; false when the layout or value are invalid.</returns>
		public static bool TryGetPlacements(
			string layoutId, 
			string value, 
			[MaybeNullWhen(false)] out List<PipPlacement> placements)
		{
			placements = null;
			if (string.IsNullOrEmpty(value)) return false;
			if (string.IsNullOrEmpty(layoutId)) return false;
			
			// Trimming happens before matching, so " dice " resolves to the Dice layout.
			string trimmed = layoutId.Trim();
			if (trimmed.Length == 0) return false;

			// Row and Column layouts (legacy path without settings)
			if (string.Equals(trimmed, kRowLayoutId, System.StringComparison.OrdinalIgnoreCase) 
				|| string.Equals(trimmed, kHorizontalLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				placements = GetRowPlacements(value);
				return placements != null && placements.Count > 0;
			}
			if (string.Equals(trimmed, kColumnLayoutId, System.StringComparison.OrdinalIgnoreCase)
				|| string.Equals(trimmed, kVerticalLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				placements = GetColumnPlacements(value);
				return placements != null && placements.Count > 0;
			}

			// Pyramid layout (legacy path without settings)
			if (string.Equals(trimmed, kPyramidLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				placements = GetPyramidPlacements(value);
				return placements != null && placements.Count > 0;
			}

			// Fixed layouts: Poker and Dice
			if (string.Equals(trimmed, kPokerLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				placements = GetPokerPlacements(value);
				return placements != null && placements.Count > 0;
			}

			if (string.Equals(trimmed, kDiceLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				placements = GetDicePlacements(value);
				return placements != null && placements.Count > 0;
			}

			// Unknown layout
			return false;
		}

		/// <summary>
		/// Overload for dynamic sizing layouts (Row, Column, and Pyramid) that accepts PipSize
		/// from CoreSettings. Fixed layouts (Poker, Dice) delegate to the base overload.
		/// </summary>
		/// <param name="layoutId">The requested layout identifier (case-insensitive, trimmed).</param>
		/// <param name="value">The input value to map into pip placements.</param>
		/// <param name="maxSymbolsPerLine">Maximum symbols per line (N) from Settings, or 0 for auto (fit as many as possible).</param>
		/// <param name="paddingMm">Padding between pips in millimeters from Settings.</param>
		/// <param name="pipSizeMm">Pip size in millimeters from Settings.</param>
		/// <param name="blockWidthMm">Tile block width in millimeters.</param>
		/// <param name="blockHeightMm">Tile block height in millimeters.</param>
		/// <param name="horizontalAlign">Horizontal alignment of pips in the tile.</param>
		/// <param name="verticalAlign">Vertical alignment of pips in the tile.</param>
		/// <param name="placements">The resulting placements, never null when returning true.</param>
		/// <returns>True if placements are available; false when the layout or value are invalid.</returns>
		public static bool TryGetPlacements(
			string layoutId,
			string value,
			int maxSymbolsPerLine,
			float paddingMm,
			float pipSizeMm,
			float blockWidthMm,
			float blockHeightMm,
			PipHorizontalAlignment horizontalAlign,
			PipVerticalAlignment verticalAlign,
			[MaybeNullWhen(false)] out List<PipPlacement> placements)
		{
			// Null or empty value or layout id gives false with null placements, matching the
			// settings-free overload.
			placements = null;
			if (string.IsNullOrEmpty(value)) return false;
			if (string.IsNullOrEmpty(layoutId)) return false;
			
			string trimmed = layoutId.Trim();
			if (trimmed.Length == 0) return false;

			// Row and Column layouts: use maxSymbolsPerLine and PipSize dynamically
			if (string.Equals(trimmed, kRowLayoutId, System.StringComparison.OrdinalIgnoreCase) 
				|| string.Equals(trimmed, kHorizontalLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				placements = GetRowPlacementsAdditive(value, maxSymbolsPerLine, paddingMm, pipSizeMm, blockWidthMm, blockHeightMm, horizontalAlign, verticalAlign);
				return placements != null && placements.Count > 0;
			}
			if (string.Equals(trimmed, kColumnLayoutId, System.StringComparison.OrdinalIgnoreCase)
				|| string.Equals(trimmed, kVerticalLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				placements = GetColumnPlacementsAdditive(value, maxSymbolsPerLine, paddingMm, pipSizeMm, blockWidthMm, blockHeightMm, horizontalAlign, verticalAlign);
				return placements != null && placements.Count > 0;
			}

			// Pyramid layout: additive grid with PipSize-driven sizing; no maxSymbolsPerLine.
			if (string.Equals(trimmed, kPyramidLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				// Pyramid takes padding and size but no per-line maximum; its row lengths come
				// only from the value.
				placements = GetPyramidPlacementsAdditive(value, paddingMm, pipSizeMm, blockWidthMm, blockHeightMm, horizontalAlign, verticalAlign);
				return placements != null && placements.Count > 0;
			}

			// Fixed layouts: delegate to base method (ignores the settings parameters)
			return TryGetPlacements(layoutId, value, out placements);
		}

		/// <summary>
		/// Returns a centered placement suitable for fallback pipes that are not
		/// attached to a structured layout (preview-only renderers, etc.).
		/// </summary>
		public static List<PipPlacement> GetDefaultCenteredPlacements()
		{
			return new List<PipPlacement>
			{
				new PipPlacement(0.5f, 0.5f, 0f, kDefaultCenteredScale)
			};
		}

		/// <summary>
		/// Returns true if the provided value should ignore the current PipSize because
		/// the pip size only applies to numeric Poker values.
		/// </summary>
		public static bool ShouldIgnorePipSizeForLayoutValue(string layoutId, string value)
		{
			if (string.IsNullOrEmpty(value)) return false;
			if (string.IsNullOrEmpty(layoutId)) return false;
			// Only Poker can ignore PipSize; every other layout returns false whatever the value.
			if (!string.Equals(layoutId.Trim(), kPokerLayoutId, System.StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			string trimmed = value.Trim().ToUpperInvariant();
			if (trimmed == "J" || trimmed == "Q" || trimmed == "K")
			{
				return true;
			}

			// Numeric 11 to 13 count as face cards, the same as J, Q and K; "A" and other numbers
			// keep PipSize.
			if (int.TryParse(trimmed, out int numeric) && numeric >= 11 && numeric <= 13)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Scale values are fractions of the tile and are separate from the mm-based positions of
		/// the additive layouts.
		/// </summary>
		private const float kDefaultPipScale = 0.18f;
		private const float kAcePipScale = 0.32f;
		private const float kFaceCardPipScale = 0.6f;
		private const float kDefaultCenteredScale = 0.4f;
		private const float kDicePipScale = 0.22f;

		// Row: single horizontal line; columns 1/(N+1) to N/(N+1), row 0.5. Used by legacy path (no settings).
		private static List<PipPlacement> GetRowPlacements(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;

			// Non-numeric, zero or negative values give null, which TryGetPlacements reports as
			// false.
			if (!int.TryParse(value.Trim(), out int n) || n <= 0)
				return null;

			List<PipPlacement> list = new List<PipPlacement>(n);
			if (n == 1)
			{
				list.Add(new PipPlacement(0.5f, 0.5f, 0f, kDefaultPipScale));
				return list;
			}

			// Even spacing with margins equal to one step: n = 3 gives step 0.25 and x = 0.25,
			// 0.5, 0.75.
			float step = 1f / (n + 1);
			for (int i = 0; i < n; i++)
			{
				float x = step * (i + 1);
				list.Add(new PipPlacement(x, 0.5f, 0f, kDefaultPipScale));
			}
			return list;
		}

		// Column: single vertical line; column 0.5, rows 1/(N+1) through N/(N+1). Used by legacy path (no settings).
		private static List<PipPlacement> GetColumnPlacements(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;

			if (!int.TryParse(value.Trim(), out int n) || n <= 0)
				return null;

			List<PipPlacement> list = new List<PipPlacement>(n);
			if (n == 1)
			{
				list.Add(new PipPlacement(0.5f, 0.5f, 0f, kDefaultPipScale));
				return list;
			}

			float step = 1f / (n + 1);
			for (int i = 0; i < n; i++)
			{
				float y = step * (i + 1);
				list.Add(new PipPlacement(0.5f, y, 0f, kDefaultPipScale));
			}
			return list;
		}

		/// <summary>
		/// Row layout with dynamic pip size: computes pip size and grid positions from Settings.
		/// maxSymbolsPerLine N: Settings maximum per row; 0 = automatic (as many as fit).
		/// </summary>
		private static List<PipPlacement> GetRowPlacementsAdditive(
			string value,
			int maxSymbolsPerRow,
			float paddingMm,
			float pipSizeMm,
			float blockWidthMm,
			float blockHeightMm,
			PipHorizontalAlignment horizontalAlign,
			PipVerticalAlignment verticalAlign)
		{
			if (string.IsNullOrEmpty(value)) return null;
			if (!int.TryParse(value.Trim(), out int n) || n <= 0) return null;

			List<PipPlacement> list = new List<PipPlacement>(n);
			// Positions are pip centres in 0..1 tile units; 10 mm pips on a 50 mm block give 0.2.
			// A non-positive block size falls back to 0.1 for pips and 0 for padding.
			float pipWidthNorm = blockWidthMm > 0f ? pipSizeMm / blockWidthMm : 0.1f;
			float pipHeightNorm = blockHeightMm > 0f ? pipSizeMm / blockHeightMm : 0.1f;
			float paddingXNorm = blockWidthMm > 0f ? paddingMm / blockWidthMm : 0f;
			float paddingYNorm = blockHeightMm > 0f ? paddingMm / blockHeightMm : 0f;

			// Effective N: when maxSymbolsPerLine <= 0, automatically use as many as fit per row (minimum 1).
			int effectiveMaxSymbols;
			if (maxSymbolsPerRow <= 0)
			{
				// A line of k pips needs k widths and k - 1 gaps, so adding one padding to the
				// block width makes it k full slots. Example: 60 mm block, 10 mm pip, 2 mm padding
				// gives 62 / 12 = 5.17, so 5 fit.
				float slotWidthMm = pipSizeMm + paddingMm;
				int maxFitPerRow = slotWidthMm > 0f
					? (int)System.Math.Floor((double)(blockWidthMm + paddingMm) / (double)slotWidthMm + 0.001)
					: 1;
				// At least one pip per row is kept even when a single pip is wider than the block,
				// so the division below never uses zero.
				if (maxFitPerRow < 1) maxFitPerRow = 1;
				effectiveMaxSymbols = System.Math.Min(n, maxFitPerRow);
			}
			else
			{
				// An explicit maximum is clamped to 1..n, so a limit above the value gives a
				// single row.
				effectiveMaxSymbols = System.Math.Max(1, System.Math.Min(maxSymbolsPerRow, n));
			}

			// Ceiling division: n = 7 with 3 per row gives 3 rows holding 3, 3 and 1.
			int numRows = (n + effectiveMaxSymbols - 1) / effectiveMaxSymbols;
			// Height of the stacked rows with gaps only between them: 3 rows of 0.2 with 0.04
			// padding give 0.68.
			float contentHeightNorm = numRows * pipHeightNorm + (numRows - 1) * paddingYNorm;

			float rowY0;
			switch (verticalAlign)
			{
				case PipVerticalAlignment.Top:
					// Adding half a pip turns the top edge of the content into the centre of the
					// first row.
					rowY0 = pipHeightNorm / 2f;
					break;
				case PipVerticalAlignment.Bottom:
					rowY0 = (1f - contentHeightNorm) + pipHeightNorm / 2f;
					break;
				case PipVerticalAlignment.Middle:
				default:
					// Centre alignment splits the free space equally; with content 0.68 the first
					// centre is 0.16 + 0.1 = 0.26. Content taller than the tile gives a negative
					// start; no clamping is done.
					rowY0 = (1f - contentHeightNorm) / 2f + pipHeightNorm / 2f;
					break;
			}

			int idx = 0;
			for (int row = 0; row < numRows; row++)
			{
				// Each row is aligned on its own, so a shorter last row is centred, left- or
				// right-aligned by its own width.
				int countInRow = System.Math.Min(effectiveMaxSymbols, n - idx);
				float contentWidthNorm = countInRow * pipWidthNorm + (countInRow - 1) * paddingXNorm;

				float rowX0;
				switch (horizontalAlign)
				{
					case PipHorizontalAlignment.Left:
						rowX0 = pipWidthNorm / 2f;
						break;
					case PipHorizontalAlignment.Right:
						rowX0 = (1f - contentWidthNorm) + pipWidthNorm / 2f;
						break;
					case PipHorizontalAlignment.Center:
					default:
						rowX0 = (1f - contentWidthNorm) / 2f + pipWidthNorm / 2f;
						break;
				}

				// Rows go downward in steps of one pip height plus padding, so the first row has
				// the smallest y.
				float rowY = rowY0 + row * (pipHeightNorm + paddingYNorm);
				for (int col = 0; col < countInRow; col++)
				{
					float x = rowX0 + col * (pipWidthNorm + paddingXNorm);
					list.Add(new PipPlacement(x, rowY, 0f, kDefaultPipScale));
					idx++;
				}
			}
			return list;
		}

		/// <summary>
		/// Column layout with dynamic pip size: computes pip size and grid positions from Settings.
		/// maxSymbolsPerColumn N: Settings maximum per column; 0 = automatic (as many as fit).
		/// </summary>
		private static List<PipPlacement> GetColumnPlacementsAdditive(
			string value,
			int maxSymbolsPerColumn,
			float paddingMm,
			float pipSizeMm,
			float blockWidthMm,
			float blockHeightMm,
			PipHorizontalAlignment horizontalAlign,
			PipVerticalAlignment verticalAlign)
		{
			if (string.IsNullOrEmpty(value)) return null;
			if (!int.TryParse(value.Trim(), out int n) || n <= 0) return null;

			List<PipPlacement> list = new List<PipPlacement>(n);
			float pipWidthNorm = blockWidthMm > 0f ? pipSizeMm / blockWidthMm : 0.1f;
			float pipHeightNorm = blockHeightMm > 0f ? pipSizeMm / blockHeightMm : 0.1f;
			float paddingXNorm = blockWidthMm > 0f ? paddingMm / blockWidthMm : 0f;
			float paddingYNorm = blockHeightMm > 0f ? paddingMm / blockHeightMm : 0f;

			// Effective N: when maxSymbolsPerColumn <= 0, automatically use as many as fit per column (minimum 1).
			int effectiveMaxSymbols;
			// Same fit rule as the row layout, applied to the block height instead of the width.
			if (maxSymbolsPerColumn <= 0)
			{
				float slotHeightMm = pipSizeMm + paddingMm;
				int maxFitPerColumn = slotHeightMm > 0f
					? (int)System.Math.Floor((double)(blockHeightMm + paddingMm) / (double)slotHeightMm + 0.001)
					: 1;
				if (maxFitPerColumn < 1) maxFitPerColumn = 1;
				effectiveMaxSymbols = System.Math.Min(n, maxFitPerColumn);
			}
			else
			{
				effectiveMaxSymbols = System.Math.Max(1, System.Math.Min(maxSymbolsPerColumn, n));
			}

			// Multi-column: first column is leftmost (smallest x).
			int numCols = (n + effectiveMaxSymbols - 1) / effectiveMaxSymbols;
			// Total width of all columns decides the shared horizontal start, while each column
			// gets its own vertical start.
			float contentWidthNorm = numCols * pipWidthNorm + (numCols - 1) * paddingXNorm;

			float colX0;
			switch (horizontalAlign)
			{
				case PipHorizontalAlignment.Left:
					colX0 = pipWidthNorm / 2f;
					break;
				case PipHorizontalAlignment.Right:
					colX0 = (1f - contentWidthNorm) + pipWidthNorm / 2f;
					break;
				case PipHorizontalAlignment.Center:
				default:
					colX0 = (1f - contentWidthNorm) / 2f + pipWidthNorm / 2f;
					break;
			}

			int idx = 0;
			for (int col = 0; col < numCols; col++)
			{
				// Only the last column can be shorter, and its vertical alignment uses its own
				// height.
				int countInCol = System.Math.Min(effectiveMaxSymbols, n - idx);
				float contentHeightNorm = countInCol * pipHeightNorm + (countInCol - 1) * paddingYNorm;

				float colY0;
				switch (verticalAlign)
				{
					case PipVerticalAlignment.Top:
						colY0 = pipHeightNorm / 2f;
						break;
					case PipVerticalAlignment.Bottom:
						colY0 = (1f - contentHeightNorm) + pipHeightNorm / 2f;
						break;
					case PipVerticalAlignment.Middle:
					default:
						colY0 = (1f - contentHeightNorm) / 2f + pipHeightNorm / 2f;
						break;
				}

				float colX = colX0 + col * (pipWidthNorm + paddingXNorm);
				for (int row = 0; row < countInCol; row++)
				{
					float y = colY0 + row * (pipHeightNorm + paddingYNorm);
					list.Add(new PipPlacement(colX, y, 0f, kDefaultPipScale));
					idx++;
				}
			}
			return list;
		}

		// Pyramid: maximal rows where row size = row index + 1. Below that, one incomplete bottom
		// row with remaining elements. No maxSymbolsPerLine; legacy path without settings.
		private static List<PipPlacement> GetPyramidPlacements(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;

			if (!int.TryParse(value.Trim(), out int n) || n <= 0)
				return null;

			List<PipPlacement> list = new List<PipPlacement>(n);
			if (n == 1)
			{
				list.Add(new PipPlacement(0.5f, 0.5f, 0f, kDefaultPipScale));
				return list;
			}

			// Maximal rows: row r has r pips (r = 1..count), while total <= n.
			int maxFullRows = 0;
			int used = 0;
			for (int r = 1; used < n; r++)
			{
				maxFullRows = r;
				used = r * (r + 1) / 2;
			}

			int numFullRows = maxFullRows;
			int extraInLastRow = 0;
			// Overshoot means the last triangle row cannot be full: n = 7 gives 3 full rows (1, 2,
			// 3) and 1 extra pip; n = 6 gives 3 full rows and none extra.
			if (used > n)
			{
				numFullRows = maxFullRows - 1;
				extraInLastRow = n - (numFullRows * (numFullRows + 1) / 2);
			}

			int totalRows = numFullRows + (extraInLastRow > 0 ? 1 : 0);
			// The divisor always equals totalRows - 1, so rows span y 0.2 to 0.8; n = 2 gives rows
			// at 0.2 and 0.8.
			float rowSpacing = totalRows > 1
				? kFaceCardPipScale / (numFullRows - 1 + (extraInLastRow > 0 ? 1 : 0))
				: 0f;

			for (int rowIndex = 0; rowIndex < numFullRows; rowIndex++)
			{
				int countInRow = rowIndex + 1;
				float y = 0.2f + rowIndex * rowSpacing;
				// Each row spreads across the full tile width on its own, so rows do not line up
				// in columns.
				float step = countInRow > 1 ? 1f / (countInRow + 1) : 0f;
				for (int i = 0; i < countInRow; i++)
				{
					float x = countInRow == 1 ? 0.5f : step * (i + 1);
					list.Add(new PipPlacement(x, y, 0f, kDefaultPipScale));
				}
			}

			if (extraInLastRow > 0)
			{
				float y = 0.2f + numFullRows * rowSpacing;
				float step = extraInLastRow > 1 ? 1f / (extraInLastRow + 1) : 0f;
				for (int i = 0; i < extraInLastRow; i++)
				{
					float x = extraInLastRow == 1 ? 0.5f : step * (i + 1);
					list.Add(new PipPlacement(x, y, 0f, kDefaultPipScale));
				}
			}

			return list;
		}

		/// <summary>
		/// Pyramid layout with dynamic pip size: grid positions, all rows centered horizontally, and vertical clustering from Settings.
		/// Used when Settings has been passed; legacy GetPyramidPlacements used otherwise.
		/// </summary>
		private static List<PipPlacement> GetPyramidPlacementsAdditive(
			string value,
			float paddingMm,
			float pipSizeMm,
			float blockWidthMm,
			float blockHeightMm,
			PipHorizontalAlignment horizontalAlign,
			PipVerticalAlignment verticalAlign)
		{
			if (string.IsNullOrEmpty(value)) return null;

			if (!int.TryParse(value.Trim(), out int n) || n <= 0)
				return null;

			List<PipPlacement> list = new List<PipPlacement>(n);
			if (n == 1)
			{
				// A single pip ignores all mm sizes and uses fixed quarter positions for the
				// chosen alignment.
				float x = horizontalAlign == PipHorizontalAlignment.Left ? 0.25f
					: horizontalAlign == PipHorizontalAlignment.Right ? 0.75f
					: 0.5f;
				float y = verticalAlign == PipVerticalAlignment.Top ? 0.25f
					: verticalAlign == PipVerticalAlignment.Bottom ? 0.75f
					: 0.5f;
				list.Add(new PipPlacement(x, y, 0f, kDefaultPipScale));
				return list;
			}

			// Maximal rows: row r has r pips (r = 1..count), while total <= n.
			int maxFullRows = 0;
			int used = 0;
			// Same triangular search as the settings-free pyramid: n = 8 gives 3 full rows and 2
			// extra.
			for (int r = 1; used < n; r++)
			{
				maxFullRows = r;
				used = r * (r + 1) / 2;
			}

			int numFullRows = maxFullRows;
			int extraInLastRow = 0;
			if (used > n)
			{
				numFullRows = maxFullRows - 1;
				extraInLastRow = n - (numFullRows * (numFullRows + 1) / 2);
			}

			int totalRows = numFullRows + (extraInLastRow > 0 ? 1 : 0);

			// Compute max width (in pips) across all rows for horizontal centering.
			int maxCountInRow = System.Math.Max(numFullRows, extraInLastRow);

			// Pip and padding sizes normalised to block
			float pipWidthNorm = blockWidthMm > 0f ? pipSizeMm / blockWidthMm : 0.1f;
			float pipHeightNorm = blockHeightMm > 0f ? pipSizeMm / blockHeightMm : 0.1f;
			float paddingXNorm = blockWidthMm > 0f ? paddingMm / blockWidthMm : 0f;
			float paddingYNorm = blockHeightMm > 0f ? paddingMm / blockHeightMm : 0f;

			// Horizontal content width for the widest configured row (in normalized units).
			float contentWidthNorm = maxCountInRow * pipWidthNorm + (maxCountInRow - 1) * paddingXNorm;

			float centerX;
			switch (horizontalAlign)
			{
				case PipHorizontalAlignment.Left:
					centerX = pipWidthNorm / 2f;
					break;
				case PipHorizontalAlignment.Right:
					// centerX is the centre of the leftmost pip of the widest row, not the centre
					// of the pyramid.
					centerX = (1f - contentWidthNorm) + pipWidthNorm / 2f;
					break;
				case PipHorizontalAlignment.Center:
				default:
					centerX = (1f - contentWidthNorm) / 2f + pipWidthNorm / 2f;
					break;
			}

			// Vertical content height for the whole pyramid (additive layout).
			float contentHeightNorm = totalRows * pipHeightNorm + (totalRows - 1) * paddingYNorm;

			float startY;
			switch (verticalAlign)
			{
				case PipVerticalAlignment.Top:
					startY = pipHeightNorm / 2f;
					break;
				case PipVerticalAlignment.Bottom:
					startY = (1f - contentHeightNorm) + pipHeightNorm / 2f;
					break;
				case PipVerticalAlignment.Middle:
				default:
					startY = (1f - contentHeightNorm) / 2f + pipHeightNorm / 2f;
					break;
			}

			int rowRenderIndex = 0;

			// Full rows (each row centered horizontally).
			for (int rowIndex = 0; rowIndex < numFullRows; rowIndex++)
			{
				int countInRow = rowIndex + 1;

				float rowContentWidth = countInRow * pipWidthNorm + (countInRow - 1) * paddingXNorm;
				// Narrower rows are shifted right by half the width they lack, which centres every
				// row under the widest one.
				float rowX0 = centerX + (contentWidthNorm - rowContentWidth) * 0.5f;

				// rowRenderIndex carries across to the incomplete row, so it sits one step below
				// the last full row.
				float y = startY + rowRenderIndex * (pipHeightNorm + paddingYNorm);

				for (int i = 0; i < countInRow; i++)
				{
					float x = rowX0 + i * (pipWidthNorm + paddingXNorm);
					list.Add(new PipPlacement(x, y, 0f, kDefaultPipScale));
				}

				rowRenderIndex++;
			}

			// Last, incomplete row (if any) also centered horizontally.
			if (extraInLastRow > 0)
			{
				int countInRow = extraInLastRow;

				float rowContentWidth = countInRow * pipWidthNorm + (countInRow - 1) * paddingXNorm;
				float rowX0 = centerX + (contentWidthNorm - rowContentWidth) * 0.5f;

				float y = startY + rowRenderIndex * (pipHeightNorm + paddingYNorm);

				for (int i = 0; i < countInRow; i++)
				{
					float x = rowX0 + i * (pipWidthNorm + paddingXNorm);
					list.Add(new PipPlacement(x, y, 0f, kDefaultPipScale));
				}
			}

			return list;
		}

		/// <summary>
		/// Poker layout with aliases for Ace/J/Q/K to improve readability.
		/// Also supports tiles where "face cards" are provided as numeric 11-13.
		/// </summary>
		private static List<PipPlacement> GetPokerPlacements(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;

			// Upper-casing lets "j", "q", "k" and "a" match their capital forms.
			string trimmed = value.Trim().ToUpperInvariant();

			// Face cards can be provided either as J/Q/K or as numeric preview values 11/12/13.
			if (trimmed == "J" || trimmed == "Q" || trimmed == "K")
			{
				return new List<PipPlacement>
				{
					new PipPlacement(0.5f, 0.5f, 0f, kFaceCardPipScale)
				};
			}

			int numeric;
			// "A" maps to 1 so it takes the enlarged ace pip below.
			if (trimmed == "A")
			{
				// Explicit Ace handling (equivalent to 1 pip).
				numeric = 1;
			}
			else if (!int.TryParse(trimmed, out numeric))
			{
				return null;
			}

			// Face cards as numbers.
			if (numeric >= 11 && numeric <= 13)
			{
				return new List<PipPlacement>
				{
					new PipPlacement(0.5f, 0.5f, 0f, kFaceCardPipScale)
				};
			}

			// Normal numeric layout (including Ace as 1).
			return GetPokerNumberLayout(numeric);
		}

		/// <summary>
		/// Classic poker pip layout:
		/// 1 -> A (center pip scaled larger)
		/// 2 -> portrait column (top + bottom)
		/// 3 -> portrait column (top + middle + bottom)
		/// etc.
		/// </summary>
		private static List<PipPlacement> GetPokerNumberLayout(int pipCount)
		{
			// The argument is a y coordinate: pips strictly below the middle are turned 180
			// degrees, and one exactly at 0.5 stays upright.
			float Rot(float bx) // rotation rule: pips in the lower half are flipped
			{
				if (bx <= 0.5f) return 0f;
				return 180f;
			}

			if (pipCount <= 0) return null;
			// Counts above 12 are drawn as the 12 layout; 11 and 12 are reached only here, since
			// 11 to 13 are face cards earlier.
			if (pipCount > 12) pipCount = 12; // defensive

			// Ace
			if (pipCount == 1)
			{
				return new List<PipPlacement>
				{
					new PipPlacement(0.5f, 0.5f, 0f, kAcePipScale)
				};
			}

			// Two and three: portrait single column so it reads like 2 / 3 on the tile.
			if (pipCount == 2 || pipCount == 3)
			{
				List<PipPlacement> portraitTwoThree = new List<PipPlacement>
				{
					new PipPlacement(0.5f, 0.18f, 0f, kDefaultPipScale),
					new PipPlacement(0.5f, 0.82f, 180f, kDefaultPipScale)
				};
				if (pipCount == 3)
				{
					// The middle pip of 3 sits at the centre upright, between the upright top pip
					// and the flipped bottom one.
					portraitTwoThree.Add(new PipPlacement(0.5f, 0.5f, 0f, 0.18f));
				}
				return portraitTwoThree;
			}

			// Columns + optional middle row (4..10)
			if (pipCount <= 10)
			{
				int columns;
				int rest;

				if (pipCount <= 5)
				{
					columns = 2;
					// Pairs of pips per count: 4 and 5 use 2 pairs, 6 to 8 use 3, 9 and 10 use 4;
					// rest is the 0 to 2 pips left for the middle column.
					rest = pipCount - (columns * 2);
				}
				else if (pipCount <= 8)
				{
					columns = 3;
					rest = pipCount - (columns * 2);
				}
				else
				{
					columns = 4;
					rest = pipCount - (columns * 2);
				}

				List<PipPlacement> list = new List<PipPlacement>(pipCount);

				// Pair rows span y 0.18 to 0.82: 3 pairs give 0.18, 0.5, 0.82 and 4 pairs give
				// 0.18, 0.39, 0.61, 0.82.
				float yStep = (columns == 1) ? 0f : 0.64f / (columns - 1);
				float[] colY = new float[columns];
				for (int c = 0; c < columns; c++)
					colY[c] = 0.18f + (yStep * c);

				for (int i = 0; i < columns; i++)
				{
					float y = colY[i];
					float r = Rot(y);
					list.Add(new PipPlacement(0.28f, y, r, kDefaultPipScale));
					list.Add(new PipPlacement(0.72f, y, r, kDefaultPipScale));
				}

				if (rest == 1)
				{
					// With an even number of pair rows the single middle pip sits at 0.5; with 3
					// rows (count 7) it sits between the first two, at 0.34.
					float y = (columns % 2 == 0) ? 0.5f : (0.5f * (colY[0] + colY[1]));
					float r = Rot(y);
					list.Add(new PipPlacement(0.5f, y, r, kDefaultPipScale));
				}
				else if (rest == 2)
				{
					if (columns == 3)
					{
						// Count 8 puts the two middle pips between rows 1-2 and 2-3, at 0.34 and
						// 0.66; the lower one is flipped.
						float y1 = 0.5f * (colY[0] + colY[1]);
						float y2 = 0.5f * (colY[1] + colY[2]);
						list.Add(new PipPlacement(0.5f, y1, Rot(y1), kDefaultPipScale));
						list.Add(new PipPlacement(0.5f, y2, Rot(y2), kDefaultPipScale));
					}
					else if (columns == 4)
					{
						// Count 10 puts them in the outer gaps, between rows 1-2 and 3-4, leaving
						// the middle gap empty.
						float y1 = 0.5f * (colY[0] + colY[1]);
						float y2 = 0.5f * (colY[2] + colY[3]);
						list.Add(new PipPlacement(0.5f, y1, Rot(y1), kDefaultPipScale));
						list.Add(new PipPlacement(0.5f, y2, Rot(y2), kDefaultPipScale));
					}
				}

				return list;
			}

			// Twelve: 5 rows of outer pairs plus two center pips, explicit coordinates.
			if (pipCount == 12)
			{
				List<PipPlacement> list = new List<PipPlacement>();

				// Five rows from 0.08 to 0.92 in steps of 0.21: 0.08, 0.29, 0.5, 0.71, 0.92; the
				// middle row stays upright.
				float rowStep = (0.92f - 0.08f) / 4f;
				float y1 = 0.08f;
				float y2 = 0.08f + rowStep;
				float y3 = 0.08f + (rowStep * 2f);
				float y4 = 0.08f + (rowStep * 3f);
				float y5 = 0.92f;

				float r1 = Rot(y1);
				float r2 = Rot(y2);
				float r3 = Rot(y3);
				float r4 = Rot(y4);
				float r5 = Rot(y5);

				// Row 1
				list.Add(new PipPlacement(0.16f, y1, r1, kDefaultPipScale));
				list.Add(new PipPlacement(0.84f, y1, r1, kDefaultPipScale));
				// Two centre pips sit in the gaps next to the outer rows, at 0.185 (upright) and
				// 0.815 (flipped).
				float y12 = 0.5f * (y1 + y2);
				list.Add(new PipPlacement(0.5f, y12, Rot(y12), kDefaultPipScale));

				// Row 2
				list.Add(new PipPlacement(0.16f, y2, r2, kDefaultPipScale));
				list.Add(new PipPlacement(0.84f, y2, r2, kDefaultPipScale));

				// Row 3
				list.Add(new PipPlacement(0.16f, y3, r3, kDefaultPipScale));
				list.Add(new PipPlacement(0.84f, y3, r3, kDefaultPipScale));

				// Row 4
				list.Add(new PipPlacement(0.16f, y4, r4, kDefaultPipScale));
				list.Add(new PipPlacement(0.84f, y4, r4, kDefaultPipScale));
				float y45 = 0.5f * (y4 + y5);
				list.Add(new PipPlacement(0.5f, y45, Rot(y45), kDefaultPipScale));

				// Row 5
				list.Add(new PipPlacement(0.16f, y5, r5, kDefaultPipScale));
				list.Add(new PipPlacement(0.84f, y5, r5, kDefaultPipScale));

				return list;
			}

			// 11 (and any other odd fallback): centered column + outer symmetric column-pairs.
			{
				List<PipPlacement> list = new List<PipPlacement>();

				// For 11 this gives 5 pairs at y 0.16, 0.33, 0.5, 0.67, 0.84, plus a centre pip
				// level with the third pair.
				int inner = pipCount / 2; // number of column-pairs
				bool hasCenter = (pipCount % 2) == 1;

				float yTop = 0.16f;
				float yBottom = 0.84f;

				if (inner <= 1)
				{
					list.Add(new PipPlacement(0.28f, 0.5f, 0f, kDefaultPipScale));
					list.Add(new PipPlacement(0.72f, 0.5f, 0f, kDefaultPipScale));
				}
				else
				{
					float yStep = (yBottom - yTop) / (inner - 1);
					for (int i = 0; i < inner; i++)
					{
						float y = yTop + (yStep * i);
						float r = Rot(y);
						list.Add(new PipPlacement(0.28f, y, r, kDefaultPipScale));
						list.Add(new PipPlacement(0.72f, y, r, kDefaultPipScale));
					}
				}

				if (hasCenter)
				{
					list.Add(new PipPlacement(0.5f, 0.5f, 0f, kDefaultPipScale));
				}

				return list;
			}
		}

		/// <summary>
		/// Simple 1-6 dice-like layout.
		/// </summary>
		private static List<PipPlacement> GetDicePlacements(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;

			// Only 1 to 6 are accepted; other numbers and text give null.
			if (!int.TryParse(value.Trim(), out int num)) return null;
			if (num < 1 || num > 6) return null;

			List<PipPlacement> list = new List<PipPlacement>();

			switch (num)
			{
				case 1:
					list.Add(new PipPlacement(0.5f, 0.5f, 0f, kDicePipScale));
					break;

				case 2:
					// Two and three run on the diagonal from top left to bottom right; all dice
					// pips stay upright.
					list.Add(new PipPlacement(0.28f, 0.28f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.72f, 0f, kDicePipScale));
					break;

				case 3:
					list.Add(new PipPlacement(0.28f, 0.28f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.5f, 0.5f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.72f, 0f, kDicePipScale));
					break;

				case 4:
					list.Add(new PipPlacement(0.28f, 0.28f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.28f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.28f, 0.72f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.72f, 0f, kDicePipScale));
					break;

				case 5:
					list.Add(new PipPlacement(0.28f, 0.28f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.28f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.5f, 0.5f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.28f, 0.72f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.72f, 0f, kDicePipScale));
					break;

				case 6:
					list.Add(new PipPlacement(0.28f, 0.28f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.28f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.28f, 0.5f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.5f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.28f, 0.72f, 0f, kDicePipScale));
					list.Add(new PipPlacement(0.72f, 0.72f, 0f, kDicePipScale));
					break;
			}

			return list;
		}
	}
}
