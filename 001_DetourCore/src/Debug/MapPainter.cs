/*
 * Declares the drawing calls each named painter implements; D.getPainter creates one RemotePainter
 * per name, and WorkspacePainter later replays that painter's gsa delegates onto a bitmap.
 */
using System.Drawing;

namespace DetourCore.Debug
{
    /// <summary>A named 2D drawing surface in world millimetres.</summary>
    public abstract class MapPainter
    {
        public abstract void drawLine(Color pen, float width, float x1, float y1, float x2, float y2);
        public abstract void drawDotG(Color pen, float w, float x1, float y1);
        public abstract void drawText(string str, Color color, float x1, float y1);
        public abstract void drawEllipse(Color color, float x1, float y1, float w, float h);
        public abstract void clear();
    }
}
