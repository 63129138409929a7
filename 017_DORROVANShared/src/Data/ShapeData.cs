/*
 * Abstract serialisable base for shapes that holds an identifier, a position and an optional
 * printable surface; subclasses implement Clone and call CopyBaseFieldsTo to carry these shared
 * fields over.
 */
using System;

namespace DORROVAN.Shared.Data
{
    [Serializable]
    public abstract class ShapeData
    {
        public string Id = Guid.NewGuid().ToString("N");

        public DORROVANVector2     Position;

        public CardLayoutData PrintableSurface = null;

        protected ShapeData()
        {
            Position = DORROVANVector2.Zero;
        }

        protected void CopyBaseFieldsTo(ShapeData target)
        {
            target.Id         = this.Id;
            target.Position         = this.Position;
            target.PrintableSurface = this.PrintableSurface;
        }

        public abstract ShapeData Clone();
    }
}
