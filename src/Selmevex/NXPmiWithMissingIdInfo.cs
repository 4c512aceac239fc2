namespace Selmevex.Core.Framework.Formats
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A PMI that has no id of its own, found through an annotation. Two records are equal when
    /// annotation id and PMI index are, so a list checked with Contains holds each record once.
    /// </summary>
    [DataContract]
    public class NXPmiWithMissingIdInfo
    {
        [DataMember]
        private readonly uint annotationEntityId;

        [DataMember]
        private readonly int pmiIndex;

        /// <summary>
        /// A PMI without an id.
        /// </summary>
        /// <param name="annotationEntityId">The id of the annotation that shows the PMI.</param>
        /// <param name="pmiIndex">The index of the PMI.</param>
        public NXPmiWithMissingIdInfo(uint annotationEntityId, int pmiIndex)
        {
            this.annotationEntityId = annotationEntityId;
            this.pmiIndex = pmiIndex;
        }

        public override bool Equals(object obj)
        {
            return obj is NXPmiWithMissingIdInfo other
                && annotationEntityId == other.annotationEntityId
                && pmiIndex == other.pmiIndex;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)annotationEntityId * 397) ^ pmiIndex;
            }
        }
    }
}
