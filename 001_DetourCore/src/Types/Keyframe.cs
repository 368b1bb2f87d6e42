namespace DetourCore.Types
{
    /// <summary>
    /// A frame kept by a map or odometry as a reference. A labeled keyframe is pinned by the user
    /// at (lx, ly, lth); deletionType 10 marks it for removal at the next Trim.
    /// </summary>
    public abstract class Keyframe : Frame
    {
        public abstract string prefix { get; }

        public bool labeledXY, labeledTh;
        public float lx, ly, lth;
        public int deletionType;
        public int type;
        /// <summary>Ids of the keyframes this one is registered against.</summary>
        public List<int> connected = new();

        /// <summary>Heading change (degrees) past which a tracker switches to a new reference keyframe.</summary>
        public virtual float rotationThres() => 10f;
        /// <summary>Distance (mm) past which a tracker switches to a new reference keyframe.</summary>
        public virtual float translationThres() => 500f;

        /// <summary>Tells the views that the pose or labels changed.</summary>
        public virtual void NotifyPropertyChanged() { }
    }
}
