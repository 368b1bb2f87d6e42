// Headless stand-in for the CycleGUI UI library, which is not rebuilt here.
using System.Drawing;
using System.Numerics;
using CycleGUI.API;

namespace CycleGUI
{
    // Props are accepted and not shown; AddProp hands back its argument.
    public static class Workspace
    {
        public static T AddProp<T>(T prop) where T : WorkspaceProp => prop;

        public static void Prop(WorkspaceProp prop) { }
    }
}

namespace CycleGUI.API
{
    public abstract class WorkspaceProp
    {
        public string name;

        public void Remove() { }

        public static void RemoveNamePattern(string pattern) { }
    }

    public class PutStraightLine : WorkspaceProp
    {
        public string propStart, propEnd;
        public Vector3 start, end;
        public int width;
        public int dashDensity;
        public Color color;
        public Painter.ArrowType arrowType;
    }

    public class PutHandleIcon : WorkspaceProp
    {
        public Vector3 position;
        public Quaternion quat;
        public Color color, bgColor;
        public string icon;

        public void Transform(TransformObject transform) { }
    }

    public class PutPointCloud : WorkspaceProp
    {
        public int type;
        public Vector4[] xyzSzs;
        public uint[] colors;
        public Vector3 newPosition;
        public Quaternion newQuaternion;
    }

    public class PutRGBA : WorkspaceProp
    {
        public int width, height;

        /// <summary>
        /// The returned action drops every frame handed to it. In CycleGUI, this action sends the
        /// frames that the RGBA image shows.
        /// </summary>
        public Action<byte[]> StartStreaming() => _ => { };
    }

    public class PutImage : WorkspaceProp
    {
        public enum DisplayType { Background }

        public string rgbaName;
        public DisplayType displayType;
        public float displayW, displayH;
        public Vector3 newPosition;
        public Quaternion newQuaternion;
    }

    public class SetObjectMoonTo : WorkspaceProp
    {
        public string earth;
    }

    public class TransformObject : WorkspaceProp
    {
        public enum Coord { GL_WORLD, Cart }

        public Coord coord;
        public Vector3 pos;
        public Quaternion quat;
    }

    public class SetCamera
    {
        public enum ProjectionMode { perspective, orthogonal }

        public ProjectionMode projectionMode;
        public float distance;

        public void IssueToTerminal(Terminal terminal) { }
    }

    public class SetAppearance
    {
        public float voxel_quantize;

        public void IssueToDefault() { }
    }

    public class SetWorkspacePropDisplayMode
    {
        public enum PropDisplayMode { HideAllProps, ShowDefaultSelection }

        public PropDisplayMode mode;
        public string nameRegex;

        public void IssueToDefault() { }

        public void IssueToTerminal(Terminal terminal) { }
    }
}
