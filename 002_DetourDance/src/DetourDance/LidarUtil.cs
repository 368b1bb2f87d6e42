using System.Numerics;

namespace DetourDance;

/// <summary>Small geometry helpers shared by the 3D lidar code.</summary>
public static class LidarUtil
{
    /// <summary>
    /// The Euler angles (degrees) of a rotation built as HavePosition.QT builds it,
    /// Quaternion.CreateFromYawPitchRoll(alt, roll, th): X is the turn about the X axis (the
    /// pose's roll), Y the turn about the Y axis (alt), Z the turn about the Z axis (th, the 2D
    /// heading). Feeding (Y, X, Z) back into CreateFromYawPitchRoll rebuilds the rotation.
    /// </summary>
    public static Vector3 EulerFromQ(Quaternion q)
    {
        q = Quaternion.Normalize(q);
        float x = q.X, y = q.Y, z = q.Z, w = q.W;
        // The rotation is Ry(alt)·Rx(roll)·Rz(th); its matrix entries below give each angle back.
        float r02 = 2 * (x * z + w * y), r22 = 1 - 2 * (x * x + y * y);
        float r12 = 2 * (y * z - w * x);
        float r10 = 2 * (x * y + w * z), r11 = 1 - 2 * (x * x + z * z);
        float aboutX = MathF.Asin(Math.Clamp(-r12, -1f, 1f));
        float aboutY = MathF.Atan2(r02, r22);
        float aboutZ = MathF.Atan2(r10, r11);
        const float deg = 180 / MathF.PI;
        return new Vector3(aboutX * deg, aboutY * deg, aboutZ * deg);
    }
}
