namespace Selmevex.Core.Framework.Formats
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A point or a curve of the wire-frame geometry of a component: its coordinates, as x, y, z
    /// triples, and its display properties.
    /// </summary>
    [DataContract]
    public class NXWireFrameGeometryInfo
    {
        [DataMember]
        private readonly uint groupId;

        [DataMember]
        private readonly uint entityId;

        [DataMember]
        private readonly double[] coordinates;

        [DataMember]
        private readonly NXEntityType nxEntityType;

        [DataMember]
        private readonly Dictionary<string, string> displayProperties;

        /// <summary>
        /// A point or a curve of the wire-frame geometry.
        /// </summary>
        /// <param name="groupId">The id of the group the geometry belongs to.</param>
        /// <param name="entityId">The id of the point or curve.</param>
        /// <param name="coordinates">The coordinates, as x, y, z triples.</param>
        /// <param name="nxEntityType">POINT or CURVE.</param>
        /// <param name="displayProperties">The display properties by name, e.g. "Color".</param>
        public NXWireFrameGeometryInfo(uint groupId, uint entityId, double[] coordinates, NXEntityType nxEntityType, Dictionary<string, string> displayProperties)
        {
            this.groupId = groupId;
            this.entityId = entityId;
            this.coordinates = coordinates;
            this.nxEntityType = nxEntityType;
            this.displayProperties = displayProperties;
        }
    }
}
