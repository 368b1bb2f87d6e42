using System.Drawing;
using System.Numerics;
using DetourCore.Debug;

namespace DetourDance.Lidar3DSLAM;

/// <summary>3D drawing on DetourCore's 2D painters: shapes are drawn as seen from above (their X and Y, mm).</summary>
internal static class MapPainter3D
{
    public static void drawLine3D(this MapPainter painter, Color pen, float width, Vector3 from, Vector3 to) =>
        painter.drawLine(pen, width, from.X, from.Y, to.X, to.Y);

    public static void drawDotG3(this MapPainter painter, Color pen, float w, Vector3 at) =>
        painter.drawDotG(pen, w, at.X, at.Y);
}
