namespace Selmevex.Core.Framework.Formats
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Selmevex.Core.Framework.Documents;

    /// <summary>
    /// A group of entities that is visible in a view: the group's id, its entity type, the path to
    /// it in the assembly and the ids of its visible entities. The ids grow while the group is
    /// gathered, so two records are the same group when group id, path and entity type match,
    /// whatever ids they hold; a set of records thus keeps one record per group.
    /// </summary>
    [DataContract]
    public class NXViewHideShowInfo
    {
        /// <summary>
        /// The id of the group.
        /// </summary>
        [DataMember]
        public readonly uint visibleGroupId;

        /// <summary>
        /// The id of the entity that the group was made for.
        /// </summary>
        [DataMember]
        private readonly uint entityId;

        /// <summary>
        /// The path from the group to the root of the assembly.
        /// </summary>
        [DataMember]
        private readonly CadDocBreadCrumbPath crumbPath;

        /// <summary>
        /// The entity type of the group.
        /// </summary>
        [DataMember]
        public readonly NXEntityType visibleEntityType;

        /// <summary>
        /// The ids of the visible entities of the group, each once, in the order they were added.
        /// </summary>
        [DataMember]
        public readonly List<uint> visibleEntityIds = new List<uint>();

        /// <summary>
        /// An empty group; its entities are added with <see cref="AddToGroup"/>.
        /// </summary>
        /// <param name="groupId">The id of the group.</param>
        /// <param name="entityId">The id of the entity that the group is made for.</param>
        /// <param name="crumbPath">The path from the group to the root of the assembly.</param>
        /// <param name="entityType">The entity type of the group.</param>
        public NXViewHideShowInfo(uint groupId, uint entityId, CadDocBreadCrumbPath crumbPath, NXEntityType entityType)
        {
            visibleGroupId = groupId;
            this.entityId = entityId;
            this.crumbPath = crumbPath;
            visibleEntityType = entityType;
        }

        /// <summary>
        /// Adds a visible entity to the group; an id already in it is not added again.
        /// </summary>
        /// <param name="entityId">The id of the visible entity.</param>
        public void AddToGroup(uint entityId)
        {
            if (!visibleEntityIds.Contains(entityId))
            {
                visibleEntityIds.Add(entityId);
            }
        }

        public override bool Equals(object obj)
        {
            return obj is NXViewHideShowInfo other
                && visibleGroupId == other.visibleGroupId
                && visibleEntityType == other.visibleEntityType
                && Equals(crumbPath, other.crumbPath);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)visibleGroupId * 397) ^ (crumbPath?.GetHashCode() ?? 0);
            }
        }
    }
}
