namespace Selmevex.Core.Framework.Formats
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The readable name of an entity whose NX name the translator replaced. Two records are equal
    /// when entity id, name and entity type are.
    /// </summary>
    [DataContract]
    public class NXCustomNameInfo
    {
        [DataMember]
        private readonly uint nxEntityId;

        /// <summary>
        /// The readable name.
        /// </summary>
        [DataMember]
        public readonly string nxCustomName;

        /// <summary>
        /// The entity type of the entity.
        /// </summary>
        [DataMember]
        public readonly NXEntityType nxEntityType;

        /// <summary>
        /// The readable name of an entity.
        /// </summary>
        /// <param name="nxEntityId">The id of the entity.</param>
        /// <param name="nxCustomName">The readable name.</param>
        /// <param name="nxEntityType">The entity type of the entity.</param>
        public NXCustomNameInfo(uint nxEntityId, string nxCustomName, NXEntityType nxEntityType)
        {
            this.nxEntityId = nxEntityId;
            this.nxCustomName = nxCustomName;
            this.nxEntityType = nxEntityType;
        }

        public override bool Equals(object obj)
        {
            return obj is NXCustomNameInfo other
                && nxEntityId == other.nxEntityId
                && nxCustomName == other.nxCustomName
                && nxEntityType == other.nxEntityType;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)nxEntityId * 397) ^ (nxCustomName?.GetHashCode() ?? 0);
            }
        }
    }
}
