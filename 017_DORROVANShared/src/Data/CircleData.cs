/*
 * Circle shape data whose Clone copies the base fields through CopyBaseFieldsTo, then Radius,
 * which starts at 0.005.
 */
using System;

namespace DORROVAN.Shared.Data
{
    [Serializable]
    public class CircleData : ShapeData
    {
        public float Radius = 0.005f;

        public override ShapeData Clone()
        {
            var clonedShape = new CircleData();
            CopyBaseFieldsTo(clonedShape);
            clonedShape.Radius = this.Radius;
            return clonedShape;
        }

        public CircleData() { Radius = 0.005f; }
    }
}
