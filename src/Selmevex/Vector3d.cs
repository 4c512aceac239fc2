namespace Selmevex.Core.Framework.Utility.Math
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A point or direction in 3D space.
    /// </summary>
    [DataContract]
    public struct Vector3d
    {
        [DataMember]
        public double X;

        [DataMember]
        public double Y;

        [DataMember]
        public double Z;

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// The cross product of two vectors.
        /// </summary>
        internal static Vector3d Cross(Vector3d a, Vector3d b)
        {
            return new Vector3d((a.Y * b.Z) - (a.Z * b.Y), (a.Z * b.X) - (a.X * b.Z), (a.X * b.Y) - (a.Y * b.X));
        }
    }
}
