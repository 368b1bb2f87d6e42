// Headless stand-in for the CycleGUI UI library, which is not rebuilt here.
using System.Numerics;

namespace CycleGUI.API
{
    // Interactive workspace operations. Starting one does nothing, so no feedback,
    // finished or terminated callback is ever invoked.
    public class SelectObject
    {
        public enum SelectionMode { SINGLE, RANGED }

        public string Name;
        public Terminal terminal;
        public bool fineSelectOnHandle;
        public Action<(string name, int subId)[], SelectObject> feedback;

        public void SetSelectionMode(SelectionMode mode, int radius = 0) { }

        public void SetSelection(params string[] names) { }

        public void SetObjectSelectable(string namePattern) { }

        public void Start() { }

        public void StartOnTerminal(Terminal terminal) { }
    }

    public class GuizmoAction
    {
        public enum GuizmoType { TRANSLATION, ROTATION }

        public Terminal terminal;
        public GuizmoType type;
        public bool realtimeResult;
        public Action<(string name, Vector3 pos, Quaternion rot)[], GuizmoAction> feedback;
        public Action finished;
        public Action terminated;

        public void Start() { }

        public void StartOnTerminal(Terminal terminal) { }
    }

    public class FollowMouse
    {
        public enum FollowingMethod { Stroke, MouseOnPlane }

        public struct FollowResult
        {
            public Vector3 mouse_start_XYZ;
            public Vector3 mouse_end_XYZ;
        }

        public FollowingMethod method;
        public bool realtime;
        public bool allow_same_place;
        public Action<FollowResult, FollowMouse> feedback;
        public Action finished;
        public Action terminated;

        public void Start() { }

        public void StartOnTerminal(Terminal terminal) { }

        public void End() { }
    }
}
