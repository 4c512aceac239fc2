namespace Selmevex.Core.Framework.Documents
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// The entity ids on the way between an entity and the root of its assembly, in the order
    /// they were added. Two paths are equal when they hold the same ids in the same order.
    /// </summary>
    [DataContract]
    public class CadDocBreadCrumbPath
    {
        [DataMember]
        private List<int> path = new List<int>();

        /// <summary>
        /// The ids of the path, in the order they were added.
        /// </summary>
        public IReadOnlyList<int> Path
        {
            get { return path; }
        }

        /// <summary>
        /// Appends an id to the path.
        /// </summary>
        /// <param name="id">The entity id.</param>
        public void AddId(int id)
        {
            path.Add(id);
        }

        public override bool Equals(object obj)
        {
            return obj is CadDocBreadCrumbPath other && path.SequenceEqual(other.path);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (int id in path)
                {
                    hash = (hash * 31) + id;
                }

                return hash;
            }
        }

        /// <summary>
        /// The ids separated by spaces, e.g. "12 7 3".
        /// </summary>
        public override string ToString()
        {
            return string.Join(" ", path);
        }
    }
}
