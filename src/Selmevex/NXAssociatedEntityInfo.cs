namespace Selmevex.Core.Framework.Formats
{
    using System.Runtime.Serialization;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Utility.Math;

    /// <summary>
    /// One link between a PMI and an entity it refers to. Two links are equal when all their
    /// values are, so a set of links holds each link once.
    /// </summary>
    [DataContract]
    public class NXAssociatedEntityInfo
    {
        [DataMember]
        private readonly uint pmiId;

        [DataMember]
        private readonly NXEntityType nxEntityType;

        [DataMember]
        private readonly uint entityId;

        [DataMember]
        private readonly Matrix4x4 componentTransform;

        [DataMember]
        private readonly bool isNotOccurrence;

        [DataMember]
        private readonly CadDocBreadCrumbPath crumbPath;

        [DataMember]
        private readonly uint ownerBodyId;

        /// <summary>
        /// A link between a PMI and an entity.
        /// </summary>
        /// <param name="pmiId">The id of the PMI.</param>
        /// <param name="nxEntityType">The entity type of the linked entity.</param>
        /// <param name="entityId">The id of the linked entity.</param>
        /// <param name="componentTransform">The transform of the component that holds the entity.</param>
        /// <param name="isNotOccurrence">Whether the entity is not an occurrence.</param>
        /// <param name="crumbPath">The path from the entity's component to the root of the assembly.</param>
        /// <param name="ownerBodyId">The id of the body that owns a face or edge, 0 otherwise.</param>
        public NXAssociatedEntityInfo(uint pmiId, NXEntityType nxEntityType, uint entityId, Matrix4x4 componentTransform, bool isNotOccurrence, CadDocBreadCrumbPath crumbPath, uint ownerBodyId)
        {
            this.pmiId = pmiId;
            this.nxEntityType = nxEntityType;
            this.entityId = entityId;
            this.componentTransform = componentTransform;
            this.isNotOccurrence = isNotOccurrence;
            this.crumbPath = crumbPath;
            this.ownerBodyId = ownerBodyId;
        }

        public override bool Equals(object obj)
        {
            return obj is NXAssociatedEntityInfo other
                && pmiId == other.pmiId
                && nxEntityType == other.nxEntityType
                && entityId == other.entityId
                && Equals(componentTransform, other.componentTransform)
                && isNotOccurrence == other.isNotOccurrence
                && Equals(crumbPath, other.crumbPath)
                && ownerBodyId == other.ownerBodyId;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (int)pmiId;
                hash = (hash * 397) ^ (int)entityId;
                hash = (hash * 397) ^ (int)nxEntityType;
                hash = (hash * 397) ^ (crumbPath?.GetHashCode() ?? 0);
                return (hash * 397) ^ (int)ownerBodyId;
            }
        }
    }
}
