/*
 * Records every map drawing call in four forms: a tagged byte record in actions, a System.Drawing
 * closure in ga, a SoftwareBitmap closure in gsa that reads its view from a PainterView argument,
 * and an immediate call on the named Painter. The ga closures read scale, centerX, centerY, paintW
 * and paintH only when they run, so changing those fields replays the same history under a new
 * view. clear drops all lists and clears the Painter.
 */
using CycleGUI;
using FundamentalLib;
using FundamentalLib.Utilities;
using System.Drawing;
using System.Numerics;
using System.Text;

namespace DetourCore.Debug;

public class RemotePainter : MapPainter {
	public RemotePainter(string name) {
		this.name = name;
		painter = Painter.GetPainter(name);
	}
	private string name;
	Painter painter;
	public AddOnlyList<byte[]> actions = new();
	public AddOnlyList<Action<Graphics>> ga = new();
	public AddOnlyList<Action<SoftwareBitmap, PainterView>> gsa = new();
	public override void drawLine(Color pen, float width, float x1, float y1, float x2, float y2) {
		// Record: tag 0, RGB, then x1, y1, x2, y2 as floats in BitConverter's byte order; width is
		// not stored.
		actions.Add([.. new byte[] { 0, pen.R, pen.G, pen.B }, .. BitConverter.GetBytes(x1), .. BitConverter.GetBytes(y1), .. BitConverter.GetBytes(x2), .. BitConverter.GetBytes(y2),]);
		var dx1 = x1;
		var dy1 = y1;
		var dx2 = x2;
		var dy2 = y2;
		ga.Add(g => {
			using var p = new Pen(pen, width);
			// Map to screen: paintW/2 + (x - centerX)*scale - 1, with y flipped; paintW/2 is
			// integer division. Example: paintW 800, centerX 0, scale 0.1, x1 1000 gives 400 + 100
			// - 1 = 499.
			g.DrawEllipse(
				p,
				paintW / 2 + dx1 * scale - centerX * scale - 1,
				paintH / 2 - dy1 * scale + centerY * scale - 1,
				3,
				3
			);
			g.DrawEllipse(
				p,
				paintW / 2 + dx2 * scale - centerX * scale - 1,
				paintH / 2 - dy2 * scale + centerY * scale - 1,
				3,
				3
			);
			g.DrawLine(p, paintW / 2 + dx1 * scale - centerX * scale - 1, paintH / 2 - dy1 * scale + centerY * scale - 1, paintW / 2 + dx2 * scale - centerX * scale - 1, paintH / 2 - dy2 * scale + centerY * scale - 1);
		});
		gsa.Add((sb, v) => {
			int x1 = (int)Math.Round(v.paintW / 2 + dx1 * v.scale - v.centerX * v.scale - 1);
			int y1 = (int)Math.Round(v.paintH / 2 - dy1 * v.scale + v.centerY * v.scale - 1);
			int x2 = (int)Math.Round(v.paintW / 2 + dx2 * v.scale - v.centerX * v.scale - 1);
			int y2 = (int)Math.Round(v.paintH / 2 - dy2 * v.scale + v.centerY * v.scale - 1);
			uint col = Colors.Rgba(pen.R, pen.G, pen.B, 255);
			// The extra -1 places each 3x3 filled dot around its rounded endpoint.
			sb.DrawEllipse(x1 - 1, y1 - 1, 3, 3, col, true);
			sb.DrawEllipse(x2 - 1, y2 - 1, 3, 3, col, true);
			sb.DrawLine(x1, y1, x2, y2, col);
		});
		// Coordinates are divided by 1000 for the Painter, so 1500 becomes 1.5; the line width is
		// fixed at 1.
		painter.DrawLine(pen, new Vector3(x1 / 1000, y1 / 1000, 0), new Vector3(x2 / 1000, y2 / 1000, 0), 1f, Painter.ArrowType.None);
	}
	public float scale = 0.1f;
	public float centerX;
	public float centerY;
	public int paintW;
	public int paintH;
	public override void drawDotG(Color pen, float w, float x1, float y1) {
		// Record: tag 1, RGB, then w, x1, y1 as floats.
		actions.Add([.. new byte[] { 1, pen.R, pen.G, pen.B }, .. BitConverter.GetBytes(w), .. BitConverter.GetBytes(x1), .. BitConverter.GetBytes(y1),]);
		ga.Add(g => { using var p = new Pen(pen, w); g.DrawEllipse(p, paintW / 2 + x1 * scale - centerX * scale - 2,
			paintH / 2 - y1 * scale + centerY * scale - 2, 5, 5); });
		gsa.Add((sb, v) => {
			var dx = (int)Math.Round(v.paintW / 2 + x1 * v.scale - v.centerX * v.scale - 2);
			var dy = (int)Math.Round(v.paintH / 2 - y1 * v.scale + v.centerY * v.scale - 2);
			sb.DrawEllipse(dx, dy, 5, 5, Colors.Rgba(pen.R, pen.G, pen.B, 255), true);
		});
		// The Painter dot size is twice w.
		painter.DrawDot(pen, new Vector3(x1 / 1000, y1 / 1000, 0), w * 2);
	}
	public override void drawText(string str, Color color, float x1, float y1) {
		var data = Encoding.UTF8.GetBytes(str);
		// Record: tag 2, an int byte length, the UTF-8 bytes, RGB, then x1 and y1.
		actions.Add([.. new byte[] { 2 }, .. BitConverter.GetBytes(data.Length), .. data, color.R, color.G, color.B, .. BitConverter.GetBytes(x1), .. BitConverter.GetBytes(y1),]);
		var dx1 = x1;
		var dy1 = y1;
		ga.Add(g => { using var b = new SolidBrush(color); g.DrawString(str, SystemFonts.DefaultFont!, b, paintW / 2 + dx1 * scale - centerX * scale - 1,
			paintH / 2 - dy1 * scale + centerY * scale - 1); });
		gsa.Add((sb, v) => {
			var x1 = (int)Math.Round(v.paintW / 2 + dx1 * v.scale - v.centerX * v.scale - 1);
			var y1 = (int)Math.Round(v.paintH / 2 - dy1 * v.scale + v.centerY * v.scale - 1);
			sb.DrawText(x1, y1, str, Colors.Rgba(color.R, color.G, color.B, 255));
		});
		painter.DrawText(color, new Vector3(x1 / 1000, y1 / 1000, 0), str);
	}
	public override void drawEllipse(Color color, float x1, float y1, float w, float h) {
		// Only the bitmap path draws ellipses. (x1, y1) is the centre; the top-left adds h/2 to y
		// because screen y is flipped.
		gsa.Add((sb, v) => {
			var x = (int)Math.Round(v.paintW / 2 + (x1 - w / 2) * v.scale - v.centerX * v.scale);
			var y = (int)Math.Round(v.paintH / 2 - (y1 + h / 2) * v.scale + v.centerY * v.scale);
			var dw = (int)Math.Round(w * v.scale);
			var dh = (int)Math.Round(h * v.scale);
			sb.DrawEllipse(x, y, dw, dh, Colors.Rgba(color.R, color.G, color.B, 255), false);
		});
	}

	public override void clear() {
		// New instances replace the lists, so anyone holding the old lists keeps their contents.
		actions = new();
		ga = new();
		gsa = new();
		painter.Clear();
	}
}
