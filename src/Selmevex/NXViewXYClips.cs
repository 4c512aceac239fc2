namespace Selmevex.Core.Framework.Formats
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The extent of a view: its largest X and Y clip values, in output units.
    /// </summary>
    [DataContract]
    public class NXViewXYClips
    {
        [DataMember]
        private readonly string viewName;

        [DataMember]
        private readonly double xClip;

        [DataMember]
        private readonly double yClip;

        /// <summary>
        /// The extent of a view.
        /// </summary>
        /// <param name="viewName">The name of the view.</param>
        /// <param name="xClip">The largest X clip value.</param>
        /// <param name="yClip">The largest Y clip value.</param>
        public NXViewXYClips(string viewName, double xClip, double yClip)
        {
            this.viewName = viewName;
            this.xClip = xClip;
            this.yClip = yClip;
        }
    }
}
