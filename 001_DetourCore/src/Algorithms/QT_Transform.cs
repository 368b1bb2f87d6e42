using System.Numerics;

namespace DetourCore.Algorithms
{
    /// <summary>A rigid 3D transform: rotation Q then translation T. Call computeMat after setting Q.</summary>
    public struct QT_Transform
    {
        public Quaternion Q;
        public Vector3 T;
        Matrix4x4 rot;

        public static readonly QT_Transform Zero = new() { Q = Quaternion.Identity, rot = Matrix4x4.Identity };

        public void computeMat() => rot = Matrix4x4.CreateFromQuaternion(Q);

        public Vector3 Transform(Vector3 v) => Vector3.Transform(v, rot) + T;
    }
}
