// Headless stand-in for the CycleGUI UI library, which is not rebuilt here.
using System.Collections.Concurrent;
using System.Drawing;
using System.Numerics;

namespace CycleGUI
{
    // A named 3D painter. Draw calls and Clear are accepted and drop their input.
    public class Painter
    {
        public enum ArrowType { None, Normal }

        static readonly ConcurrentDictionary<string, Painter> painters = new();

        Painter() { }

        public static Painter GetPainter(string name) => painters.GetOrAdd(name, _ => new Painter());

        public void Clear() { }

        public void DrawLine(Color color, Vector3 start, Vector3 end, float width, ArrowType arrowType = ArrowType.None, int dashDensity = 0) { }

        public void DrawDot(Color color, Vector3 position, float size) { }

        public void DrawText(Color color, Vector3 position, string text) { }

        public void DrawVector(Vector3 start, Vector3 direction, Color color, float width, float pixelLength) { }
    }
}
