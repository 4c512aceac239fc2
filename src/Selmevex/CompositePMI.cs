namespace Selmevex.Core.Framework.Formats
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A PMI made of several notes and curves, by their entity ids.
    /// </summary>
    [DataContract]
    public class CompositePMI
    {
        [DataMember]
        private readonly List<uint> noteIds;

        [DataMember]
        private readonly List<uint> curveIds;

        /// <summary>
        /// A composite PMI.
        /// </summary>
        /// <param name="noteIds">The ids of its notes.</param>
        /// <param name="curveIds">The ids of its curves.</param>
        public CompositePMI(List<uint> noteIds, List<uint> curveIds)
        {
            this.noteIds = noteIds;
            this.curveIds = curveIds;
        }
    }
}
