namespace Selmevex.Core.Framework.Formats
{
    using Selmevex.Core.Framework.Utility.Math;

    /// <summary>
    /// An axis-aligned box between a lowest and a highest corner.
    /// </summary>
    public class BBox
    {
        private readonly Vector3d min;
        private readonly Vector3d max;

        /// <summary>
        /// A box from its two corners.
        /// </summary>
        /// <param name="min">The corner with the lowest coordinates.</param>
        /// <param name="max">The corner with the highest coordinates.</param>
        public BBox(Vector3d min, Vector3d max)
        {
            this.min = min;
            this.max = max;
        }

        /// <summary>
        /// Whether the two boxes share any point; boxes that only touch do.
        /// </summary>
        /// <param name="other">The other box.</param>
        /// <returns>True when the boxes overlap on every axis.</returns>
        public bool Intersects(BBox other)
        {
            return min.X <= other.max.X && other.min.X <= max.X
                && min.Y <= other.max.Y && other.min.Y <= max.Y
                && min.Z <= other.max.Z && other.min.Z <= max.Z;
        }
    }
}
