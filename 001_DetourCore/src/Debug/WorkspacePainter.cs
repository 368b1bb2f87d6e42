/*
 * Renders the debug drawing into PNG bytes: each RemotePainter's draw delegates run in turn on one
 * shared bitmap, through a view centred on the latest cart pose.
 */
using DetourCore.Misc;
using FundamentalLib;

namespace DetourCore.Debug
{
    /// <summary>Renders what every painter of <see cref="D.inst"/> has drawn, centred on the cart.</summary>
    public static class WorkspacePainter
    {
        public static byte[] RenderWorkspacePng(string reason, float scale, int width = 800, int height = 800)
        {
            Diagnosis.Post($"render workspace: {reason}");
            var pos = CartLocation.latest;
            // Falls back to the origin when there is no latest pose; the scale and the image size
            // come from the caller.
            var view = new PainterView { centerX = pos?.x ?? 0, centerY = pos?.y ?? 0, scale = scale, paintW = width, paintH = height };
            var bmp = new SoftwareBitmap(width, height, 0xff000000u);
            foreach (var painter in D.inst.painters.Values.OfType<RemotePainter>())
                foreach (var draw in painter.gsa.ToArray())
                    draw(bmp, view);
            return bmp.SavePngToBytes();
        }
    }
}
