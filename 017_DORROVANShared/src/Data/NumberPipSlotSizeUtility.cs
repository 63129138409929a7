namespace DORROVAN.Shared.Data
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Utility for calculating the slot size available to each pip.
	/// Used by renderers to ensure pips fit within their slot boundaries.
	/// </summary>
	public static class NumberPipSlotSizeUtility
	{
		/// <summary>
		/// Calculates the slot size (in normalized coordinates) based on the smallest distance
		/// of any pip from the block edges.
		/// 
		/// When pipSizeMm and block dimensions are provided, maps mm to normalized coordinates using
		/// the block's mm size; otherwise uses the edge-based available space.
		/// </summary>
		/// <param name="placements">List of pip placements (normalized coordinates 0-1).</param>
		/// <param name="pipSizeMm">Pip size in millimeters (optional, 0 to use the edge-based size).</param>
		/// <param name="blockWidthMm">Tile block width in millimeters (optional).</param>
		/// <param name="blockHeightMm">Tile block height in millimeters (optional).</param>
		/// <param name="widthNormalized">Output: width of slot in normalized coordinates.</param>
		/// <param name="heightNormalized">Output: height of slot in normalized coordinates.</param>
		public static void CalculateSlotSize(
			List<PipPlacement> placements,
			float pipSizeMm,
			float blockWidthMm,
			float blockHeightMm,
			out float widthNormalized,
			out float heightNormalized)
		{
			widthNormalized = 0f;
			heightNormalized = 0f;

			if (placements == null || placements.Count == 0)
				return;

			// Avoid invalid block dimensions.
			if (blockWidthMm <= 0f || blockHeightMm <= 0f)
				return;

			// Edge-distance calculation (normalized units based on placements).
			float minDistanceFromEdgeX = float.MaxValue;
			float minDistanceFromEdgeY = float.MaxValue;

			for (int i = 0; i < placements.Count; i++)
			{
				PipPlacement placement = placements[i];

				// Distance to the nearer edge on each axis; a pip outside 0..1 counts as touching
				// the edge.
				float distanceFromEdgeX = Math.Min(placement.XNormalized, 1f - placement.XNormalized);
				float distanceFromEdgeY = Math.Min(placement.YNormalized, 1f - placement.YNormalized);

				if (distanceFromEdgeX < 0f) distanceFromEdgeX = 0f;
				if (distanceFromEdgeY < 0f) distanceFromEdgeY = 0f;

				// A pip centred d from the edge can be at most 2d wide without crossing it: x =
				// 0.2 allows 0.4.
				float gapWidth = 2f * distanceFromEdgeX;
				float gapHeight = 2f * distanceFromEdgeY;

				if (gapWidth < minDistanceFromEdgeX) minDistanceFromEdgeX = gapWidth;
				if (gapHeight < minDistanceFromEdgeY) minDistanceFromEdgeY = gapHeight;
			}

			if (minDistanceFromEdgeX == float.MaxValue || minDistanceFromEdgeY == float.MaxValue)
				return;

			// The smaller axis is used for both sides, so the edge-based slot is square in
			// normalised units.
			float closestNeighborNorm = Math.Min(minDistanceFromEdgeX, minDistanceFromEdgeY);
			// A pip on or beyond an edge leaves zero space, and zeros are returned even when
			// pipSizeMm is set, since this check comes first.
			if (closestNeighborNorm <= 0f || float.IsNaN(closestNeighborNorm) || float.IsInfinity(closestNeighborNorm))
				return;

			// Mm path: map pipSizeMm to normalized using block dimensions.
			if (pipSizeMm > 0f)
			{
				float normW = (blockWidthMm > 0f) ? (pipSizeMm / blockWidthMm) : 0f;
				float normH = (blockHeightMm > 0f) ? (pipSizeMm / blockHeightMm) : 0f;

				if (normW > 0f && !(float.IsNaN(normW)) && !(float.IsInfinity(normW)) &&
				    normH > 0f && !(float.IsNaN(normH)) && !(float.IsInfinity(normH)))
				{
					widthNormalized = normW;
					heightNormalized = normH;
					return;
				}
			}

			// Edge-based path: use the smallest available space in both dimensions for slot size.
			widthNormalized = closestNeighborNorm;
			heightNormalized = closestNeighborNorm;
		}

		/// <summary>
		/// Overload for dynamic sizing layouts (Row, Column, Pyramid) that adapts slot size based on pipSizeMm.
		/// Fixed layouts (Poker, Dice) use CalculateSlotSize; Poker face cards ignore pipSizeMm.
		/// </summary>
		/// <param name="placements">List of pip placements (normalized coordinates 0-1).</param>
		/// <param name="layoutId">Layout identifier to determine if slot size should adapt.</param>
		/// <param name="value">Current tile value to check if it's a face card (ignores pipSizeMm).</param>
		/// <param name="pipSizeMm">Pip size in millimeters (0 to use the edge-based size).</param>
		/// <param name="blockWidthMm">Tile block width in millimeters.</param>
		/// <param name="blockHeightMm">Tile block height in millimeters.</param>
		/// <param name="widthNormalized">Output: width of slot in normalized coordinates.</param>
		/// <param name="heightNormalized">Output: height of slot in normalized coordinates.</param>
		public static void CalculateSlotSizeForLayout(
			List<PipPlacement> placements,
			string layoutId,
			string value,
			float pipSizeMm,
			float blockWidthMm,
			float blockHeightMm,
			out float widthNormalized,
			out float heightNormalized)
		{
			// Default to zeros for invalid inputs: callers treat them as "no valid slot size"
			// and fall back to existing behaviour.
			widthNormalized = 0f;
			heightNormalized = 0f;

			if (placements == null || placements.Count == 0)
				return;

			if (blockWidthMm <= 0f || blockHeightMm <= 0f)
				return;

			bool usesAdditiveLayout = NumberPipLayouts.UsesAdditiveLayout(layoutId);
			// Null values are passed as empty, which never counts as a face card.
			bool ignorePipSize = NumberPipLayouts.ShouldIgnorePipSizeForLayoutValue(layoutId, value ?? string.Empty);

			// Poker face cards (letters or numeric 11-13) ignore PipSize for slot sizing.
			float effectivePipSizeMm = ignorePipSize ? 0f : pipSizeMm;

			if (usesAdditiveLayout)
			{
				// Row, Column, and Pyramid layouts use the actual pipWidthNorm from CoreSettings to size slots.
				// Slots should have the same size as the pip (plus padding, but pip width is the primary constraint).
				float slotWidthNorm = 0f;
				float slotHeightNorm = 0f;

				// Try to get pipWidthNorm from pipSizeMm if available.
				if (!ignorePipSize && effectivePipSizeMm > 0f)
				{
					float normW = effectivePipSizeMm / blockWidthMm;
					float normH = effectivePipSizeMm / blockHeightMm;

					if (normW > 0f && !float.IsNaN(normW) && !float.IsInfinity(normW) &&
						normH > 0f && !float.IsNaN(normH) && !float.IsInfinity(normH))
					{
						slotWidthNorm = normW;
						slotHeightNorm = normH;
					}
				}

				// If we couldn't get pipWidthNorm from pipSizeMm, calculate from placements as fallback.
				if (slotWidthNorm <= 0f || slotHeightNorm <= 0f)
				{
					// Passing 0 mm forces the edge-based size; it can still be zero when a pip
					// touches an edge.
					CalculateSlotSize(placements, 0f, blockWidthMm, blockHeightMm, out slotWidthNorm, out slotHeightNorm);
				}

				widthNormalized = slotWidthNorm;
				heightNormalized = slotHeightNorm;
				return;
			}

			// Poker, Dice and unknown layouts keep the edge check before any mm sizing.
			CalculateSlotSize(placements, effectivePipSizeMm, blockWidthMm, blockHeightMm, out widthNormalized, out heightNormalized);
		}
	}
}
