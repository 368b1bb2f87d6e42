/*
 * Plain value struct holding a view center, scale factor and pixel paint size.
 */
using System.Drawing.Drawing2D;
using System.Diagnostics.CodeAnalysis;

namespace DetourCore.Debug;

public struct PainterView
{
	public float centerX, centerY, scale;
	public int paintW, paintH;
	
};
