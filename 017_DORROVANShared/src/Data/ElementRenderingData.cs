/*
 * Holds one element's rendering settings (blend mode, opacity, whether effects follow rotation,
 * whether effects apply to the block, and an ordered effect stack), and can make a copy or report
 * whether any effect in the stack is enabled.
 */
using System.Collections.Generic;
using DORROVAN.Shared.Data.SFX;

namespace DORROVAN.Shared.Data
{
    [System.Serializable]
    public class ElementRenderingData
    {
        public DORROVAN.Shared.Data.SFX.BlendMode BlendMode;
        public float Opacity = 1f;
        public bool SFXFollowsRotation = true;
        public bool ApplyEffectsToBlock = true;

        // Layer effect stack.
        public List<DORROVAN.Shared.Data.SFX.LayerEffectData> Effects = new List<DORROVAN.Shared.Data.SFX.LayerEffectData>();

        /// <summary>
        /// Builds a new Effects list and adds each entry's own Clone, so adding or removing effects
        /// on the copy leaves this list alone; a null Effects here gives the copy an empty list.
        /// </summary>
        public ElementRenderingData Clone()
        {
            ElementRenderingData clone = new ElementRenderingData
            {
                BlendMode = BlendMode,
                Opacity = Opacity,
                SFXFollowsRotation = SFXFollowsRotation,
                ApplyEffectsToBlock = ApplyEffectsToBlock,
                Effects = new List<DORROVAN.Shared.Data.SFX.LayerEffectData>()
            };
            if (Effects != null)
            {
                for (int i = 0; i < Effects.Count; i++)
                {
                    clone.Effects.Add(Effects[i].Clone());
                }
            }
            return clone;
        }

        /// <summary>
        /// Returns false for a null or empty stack; otherwise scans in order and returns true at
        /// the first entry whose enabled flag is set.
        /// </summary>
        public bool HasEnabledEffects()
        {
            if (Effects == null || Effects.Count == 0) return false;
            for (int i = 0; i < Effects.Count; i++)
            {
                if (Effects[i].enabled) return true;
            }
            return false;
        }
    }
}
