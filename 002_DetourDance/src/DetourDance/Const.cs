namespace DetourDance;

/// <summary>
/// DetourDance's shared constants, imported with <c>using static DetourDance.Const;</c>. The files
/// importing it (Lidar3DKeyframe) keep their tuning values as locals and name none of these, so
/// it holds none yet.
/// </summary>
public static class Const
{
}
