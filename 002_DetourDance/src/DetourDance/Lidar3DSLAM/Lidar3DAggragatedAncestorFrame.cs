namespace DetourDance.Lidar3DSLAM;

/// <summary>
/// The points of a keyframe's finished (mature) scans, aggregated into one frame when the keyframe
/// is propagated (Lidar3DKeyframe.Propagate). Its corrected points are already in the new
/// keyframe's frame, and a cell holding it is never reopened for optimisation.
/// </summary>
public class Lidar3DAggragatedAncestorFrame : Lidar3DFrame
{
}
