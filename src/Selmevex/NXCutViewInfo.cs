namespace Selmevex.Core.Framework.Formats
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Selmevex.Core.Framework.Utility.Math;

    /// <summary>
    /// What Core needs to show a cut view: its name, the PMI shown in it, and its camera.
    /// </summary>
    [DataContract]
    public class NXCutViewInfo
    {
        [DataMember]
        private readonly string viewName;

        [DataMember]
        private readonly List<uint> referencedFeatureNames;

        [DataMember]
        private readonly Vector3d nxXcsViewOrigin;

        [DataMember]
        private readonly Matrix4x4 viewMatrix;

        [DataMember]
        private readonly double cameraHeightMultiplier;

        /// <summary>
        /// A cut view.
        /// </summary>
        /// <param name="viewName">The name of the view.</param>
        /// <param name="referencedFeatureNames">The ids of the PMI in the view; null when it has none.</param>
        /// <param name="nxXcsViewOrigin">The origin of the view, in output units.</param>
        /// <param name="viewMatrix">The orientation of the view.</param>
        /// <param name="cameraHeightMultiplier">The height of the camera, in output units.</param>
        public NXCutViewInfo(string viewName, List<uint> referencedFeatureNames, Vector3d nxXcsViewOrigin, Matrix4x4 viewMatrix, double cameraHeightMultiplier)
        {
            this.viewName = viewName;
            this.referencedFeatureNames = referencedFeatureNames;
            this.nxXcsViewOrigin = nxXcsViewOrigin;
            this.viewMatrix = viewMatrix;
            this.cameraHeightMultiplier = cameraHeightMultiplier;
        }
    }
}
