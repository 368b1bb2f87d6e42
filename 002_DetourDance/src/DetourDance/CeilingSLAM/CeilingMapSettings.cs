/*
 * Holds the tunable parameters of a ceiling-map locator and builds the locator from them. The
 * attributes register the type under a settings name with default instance name "ceilingmap" and
 * an English display name. CreateInstance creates a CeilingMap that keeps a reference to this
 * settings object and, when a filename is set, loads the map from that file before returning it.
 */
using DetourCore.Debug;
using DetourCore.LocatorTypes;
using ILGPU;
using ILGPU.Runtime;
using OpenCvSharp;
using System.Runtime.CompilerServices;
using MoreLinq;
using ILGPU.Util;
using ILGPU.Runtime.Cuda;
using DetourDance.GPULib;
using DetourCore.CartDefinition;
using static CalvanexWeaverUtilities.Utilities.I18N;
using ILGPU.Runtime.OpenCL;

namespace DetourDance.CeilingSLAM;
[PosSettingsType(Name = "天花板地图", setting = typeof(CeilingMapSettings), nameDefault = "ceilingmap")]
[CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Ceiling map", locale = "en")]
public class CeilingMapSettings : Locator.PosSettings
{
	[NoEdit]
	public int mode;
	public double refineDist = 200;
	public double ScoreThres = 0.35;
	public float step_error_xy = 50f;
	public float step_error_th = 1f;
	public float baseErrorXY = 20f;
	public float baseErrorTh = 2f;
	public double gcenter_distant = 5000;
	public float frame_distant = 10000;
	public int immediateNeighborMatch = 15;
	public bool allowIncreaseMap = true;
	public double GregThres = 0.5;
	public string filename;
	public bool disabled = false;

	protected override Locator CreateInstance()
	{
		var map = new CeilingMap() { settings = this };
		D.Log("Initializing Ceiling Map " + name + ", filename:" + filename);
		// With a null or empty filename the map is returned without loading anything.
		if (!string.IsNullOrEmpty(filename))
			map.load(filename, false);
		return map;
	}

}
