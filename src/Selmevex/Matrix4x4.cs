namespace Selmevex.Core.Framework.Utility.Math
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// A 4x4 transform, kept as 16 values in column-major order: the value at row r and column c
    /// is element c * 4 + r, so the translation is elements 12 to 14. Two matrices are equal when
    /// all their values are.
    /// </summary>
    [DataContract]
    public class Matrix4x4
    {
        [DataMember]
        private double[] elements;

        /// <summary>
        /// The identity transform.
        /// </summary>
        public Matrix4x4()
        {
            elements = new double[16];
            elements[0] = 1;
            elements[5] = 1;
            elements[10] = 1;
            elements[15] = 1;
        }

        /// <summary>
        /// A transform from its 16 values in column-major order.
        /// </summary>
        /// <param name="values">The 16 values, column by column.</param>
        public Matrix4x4(IEnumerable<double> values)
        {
            elements = values.ToArray();
            if (elements.Length != 16)
            {
                throw new ArgumentException("A 4x4 matrix needs 16 values, not " + elements.Length + ".", nameof(values));
            }
        }

        /// <summary>
        /// Sets the rotation part to the axes given: the first three columns become the X axis, the
        /// Y axis and their cross product. The translation is kept.
        /// </summary>
        /// <param name="xAxis">The X axis.</param>
        /// <param name="yAxis">The Y axis.</param>
        public void SetRotations(Vector3d xAxis, Vector3d yAxis)
        {
            Vector3d zAxis = Vector3d.Cross(xAxis, yAxis);
            SetColumn(0, xAxis);
            SetColumn(1, yAxis);
            SetColumn(2, zAxis);
        }

        public override bool Equals(object obj)
        {
            return obj is Matrix4x4 other && elements.SequenceEqual(other.elements);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (double value in elements)
                {
                    hash = (hash * 31) + value.GetHashCode();
                }

                return hash;
            }
        }

        private void SetColumn(int column, Vector3d axis)
        {
            elements[column * 4] = axis.X;
            elements[(column * 4) + 1] = axis.Y;
            elements[(column * 4) + 2] = axis.Z;
        }
    }
}
