/*
 * Serves two HTTP GET endpoints for inspecting LidarMap data remotely: one returns the bounding
 * box of all keyframe points as JSON, the other renders the map as a PNG. Both walk every
 * LidarMapSettings in Configuration.conf.positioning and take its LidarMap instance. They move
 * each keyframe's point cloud into world coordinates by rotating it by th (in degrees) and then
 * adding the keyframe's x, y. The PNG handler calls AutoFitMapView first when scale is zero, then
 * remoteGetLidarMap. That method paints 8x8 pixel cells from the map's blocking tests and a
 * nearest-keyframe range check, then overlays the keyframe points. init must run to register the
 * handlers with PicoHttpServer.
 */
using CycleGUI;
using DetourCore.LocatorTypes;
using DetourCore.Misc;
using DetourCore.Types;
using FundamentalLib;
using static CalvanexWeaverUtilities.Utilities.I18N;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Numerics;
using static FundamentalLib.PicoHttpServer;

namespace DetourCore {
	// Remote inspection of the LidarMap.
	class AuxilaryWebAPI {
		/// <summary>
		/// Registers both handlers; neither endpoint answers until this has run.
		/// </summary>
		public static void init() {
			PicoHttpServer.AddGetHandler("/getMapParameters",
				[Document(Name = "map bounds",
				Description = "Bounding box of all LidarMap keyframe points in world mm {up,down,left,right} plus the point count pt.")]
				() => {
					// The extremes start at the opposite float limits, so with no points the JSON
					// carries float.MinValue/MaxValue values and pt is 0.
					float up = float.MinValue, down = float.MaxValue;
					float left = float.MaxValue, right = float.MinValue;
					int ct = 0;
					foreach (var p in Configuration.conf.positioning) {
						if (p is LocatorTypes.LidarMapSettings lms) {
							LocatorTypes.LidarMap lm = (LocatorTypes.LidarMap)lms.GetInstance();
							foreach (var kf in lm.frames) {
								float x = kf.Value.x;
								float y = kf.Value.y;
								if (kf.Value.pc != null) {
									// The heading is converted from degrees, then each local point
									// is rotated and offset by the keyframe position: th=90 and
									// pt=(100,0) at keyframe (1000,0) gives (1000,100).
									double th = kf.Value.th / 180.0 * Math.PI;
									double cos = Math.Cos(th);
									double sin = Math.Sin(th);
									for (int i = 0; i < kf.Value.pc.Length; i++) {
										Vector2 pt = kf.Value.pc[i];
										float pkx = (float)(x + cos * pt.X - sin * pt.Y);
										float pky = (float)(y + sin * pt.X + cos * pt.Y);
										up = Math.Max(up, pky);
										down = Math.Min(down, pky);
										left = Math.Min(left, pkx);
										right = Math.Max(right, pkx);
										ct++;
									}
								}
							}
						}
					}
					// The anonymous object's member names become the JSON keys, with the count
					// exposed as pt.
					return JsonConvert.SerializeObject(new { up, down, left, right, pt = ct });
				});
			PicoHttpServer.AddGetHandler("/getMapPng",
				new { centerX = 0f, centerY = 0f, scale = 0f, width = 600, height = 600, showKeypoints = true },
				[Document(Name = "map png",
				Description = "LidarMap occupancy render as PNG: centerX/centerY in world mm, scale in px/mm, width/height in px. scale=0 auto-fits the whole map. showKeypoints=false hides the keyframe points.")]
				(arg) => {
					float centerX = arg.centerX;
					float centerY = arg.centerY;
					float scale = arg.scale;
					// Only an exact zero triggers auto-fit; with no usable map it yields center
					// (0,0) and scale 0.1.
					if (arg.scale == 0f) {
						AutoFitMapView(ref centerX, ref centerY, ref scale, arg.width, arg.height);
					}
					SoftwareBitmap bmp = remoteGetLidarMap(centerX, centerY, scale, arg.width, arg.height, arg.showKeypoints);
					return new PicoHttpServer.BytesWithContentType {
						bytes = bmp.SavePngToBytes(),
						contentType = "image/png"
					};
				});
		}

		/// <summary>
		/// Sets centerX, centerY, scale to frame every LidarMap keyframe point. Returns false when there is no map.
		/// </summary>
		public static bool AutoFitMapView(ref float centerX, ref float centerY, ref float scale, int width, int height) {
			// This is the same bounds sweep as /getMapParameters, taken over all LidarMaps
			// combined.
			float up = float.MinValue, down = float.MaxValue;
			float left = float.MaxValue, right = float.MinValue;
			int ct = 0;
			foreach (var p in Configuration.conf.positioning) {
				if (p is LocatorTypes.LidarMapSettings lms) {
					LocatorTypes.LidarMap lm = (LocatorTypes.LidarMap)lms.GetInstance();
					foreach (var kf in lm.frames) {
						float x = kf.Value.x;
						float y = kf.Value.y;
						if (kf.Value.pc != null) {
							double th = kf.Value.th / 180.0 * Math.PI;
							double cos = Math.Cos(th);
							double sin = Math.Sin(th);
							for (int i = 0; i < kf.Value.pc.Length; i++) {
								Vector2 pt = kf.Value.pc[i];
								float pkx = (float)(x + cos * pt.X - sin * pt.Y);
								float pky = (float)(y + sin * pt.X + cos * pt.Y);
								up = Math.Max(up, pky);
								down = Math.Min(down, pky);
								left = Math.Min(left, pkx);
								right = Math.Max(right, pkx);
								ct++;
							}
						}
					}
				}
			}
			// treat nearly-empty maps as "no map".
			if (ct > 10) {
				centerX = (left + right) / 2f;
				centerY = (up + down) / 2f;
				// The smaller of the vertical and horizontal fits keeps the whole box on screen: a
				// 30000x20000 mm box in 600x600 px gives min(600/20000, 600/30000) = 0.02 px/mm.
				scale = Math.Min(height / (up - down), width / (right - left));
				return true;
			}
			// Ten or fewer points count as no map; defaults are still written, and false tells the
			// caller the view was not fitted.
			centerX = centerY = 0f;
			scale = 0.1f;
			return false;
		}

		/// <summary>
		/// Renders the LidarMap occupancy grid to a PNG-ready interop bitmap:
		/// red = soft-blocked, yellow = hard-blocked, orange = both, green = navigable (within the range profile
		/// of a nearby keyframe), black = unmapped.
		/// </summary>
		public static SoftwareBitmap remoteGetLidarMap(float centerX, float centerY, float scale, int width = 500, int height = 500, bool showKeypoints = true) {
			//AARRGGBB-in-uint, little-endian = byte0.R byte1.G byte2.B byte3.A.
			uint RGBA(byte a, byte r, byte g, byte b) => (uint)r | ((uint)g << 8) | ((uint)b << 16) | ((uint)a << 24);
			uint navB = RGBA(110, 255, 255, 0);      //yellow
			uint navR = RGBA(110, 255, 0, 0);        //red
			uint navBR = RGBA(128, 255, 150, 0);     //orange
			uint navGR = RGBA(80, 0, 160, 0);        //green
			uint navKeyFrames = RGBA(255, 255, 255, 255);  //keyframe points (white)

			// Every pixel starts as all-zero, which is what unmapped cells stay as.
			SoftwareBitmap totalBmp = new SoftwareBitmap(width, height, 0u);
			//fills an 8x8 block with one color.
			void FillCell(uint rgba, int x0, int y0) {
				int xTo = Math.Min(x0 + 8, width);
				int yTo = Math.Min(y0 + 8, height);
				for (int dy = y0; dy < yTo; dy++) {
					for (int dx = x0; dx < xTo; dx++) {
						totalBmp.SetPixel(dx, dy, rgba);
					}
				}
			}
			if (scale <= 0f) {
				scale = 0.1f;  //guard the (pixel - size/2) / scale divide below.
			}

			// Every LidarMap is drawn into the same bitmap, so a later map overwrites cells an
			// earlier one painted.
			foreach (var p in Configuration.conf.positioning) {
				LocatorTypes.LidarMapSettings lms = p as LocatorTypes.LidarMapSettings;
				if (lms == null) {
					continue;
				}
				LocatorTypes.LidarMap lm = (LocatorTypes.LidarMap)lms.GetInstance();
				LidarKeyframe[] frames = lm.frames.Values.ToArray();

				// The indices are built over keyframe positions only; the ids that NNs returns
				// index into frames, so that array's order must stay as built here.
				Vector2[] pts = frames.Select(p => new Vector2 { X = p.x, Y = p.y }).ToArray();
				// Three indices with growing rect values are built so the cell loop can fall back
				// to the next one where few neighbours are found.
				SI1Stage SI = new(pts) { rect = 2368 };
				SI.Init();
				SI1Stage coarse1 = new(pts) { rect = 8145 };
				coarse1.Init();
				SI1Stage coarse2 = new(pts) { rect = 23559 };
				coarse2.Init();

				// Integer division drops partial cells: width 605 gives 75 cells covering 600 px,
				// and the last 5 columns stay unpainted.
				int cellsW = width / 8;
				int cellsH = height / 8;
				for (int ci = 0; ci < cellsW; ci++) {
					for (int cj = 0; cj < cellsH; cj++) {
						float cellX = ci * 8;
						float cellY = cj * 8;
						// Maps the cell center (offset 4 px) to world mm with y flipped, since
						// image rows grow downward: width 600, scale 0.1 and ci 0 give pointX = (0
						// - 300 + 4) / 0.1 + centerX = centerX - 2960.
						float pointX = (cellX - width / 2 + 4f) / scale + centerX;
						float pointY = -(cellY - height / 2 + 4f) / scale + centerY;
						// Blocked cells take priority: any blocking result paints its color and
						// skips the navigability check.
						bool isSoftBlock = lm.testMoving(pointX, pointY);
						bool isHardBlock = lm.testHard(pointX, pointY);
						if (isHardBlock && !isSoftBlock) {
							FillCell(navB, (int)cellX, (int)cellY);
							continue;
						} else if (isSoftBlock && !isHardBlock) {
							FillCell(navR, (int)cellX, (int)cellY);
							continue;
						} else if (isSoftBlock && isHardBlock) {
							FillCell(navBR, (int)cellX, (int)cellY);
							continue;
						}
						//nearest-neighbor stage cascade, from the finest index to the coarsest.
						int fits = 0;
						// The search falls back to the next index only while fewer than 4
						// neighbours are found; the last result is used whatever its size.
						idx[] nns = SI.NNs(pointX, pointY);
						if (nns.Length < 4) {
							nns = coarse1.NNs(pointX, pointY);
						}
						if (nns.Length < 4) {
							nns = coarse2.NNs(pointX, pointY);
						}
						// Keeps at most the 8 nearest candidates by squared distance, nearest
						// first.
						var nnl = nns.Select(p => frames[p.id]).Select(kf => new { kf, d2 = (pointY - kf.y) * (pointY - kf.y) + (pointX - kf.x) * (pointX - kf.x) }).OrderBy(p => p.d2).Take(8).ToArray();
						foreach (var it in nnl) {
							LidarKeyframe kf = it.kf;
							// Bearing of the cell as seen from the keyframe, measured relative to
							// the keyframe's heading, in radians.
							double bearing = Math.Atan2(pointY - kf.y, pointX - kf.x) - kf.th / 180f * Math.PI;
							// The bins run 64 per half turn: bearing 0 maps to 64, +π/2 to 96 and
							// -π/2 to 32.
							int thIdx = (int)(bearing / Math.PI * 64 + 64);
							// A floor-based modulo wraps the index into 0..ThBins-1, so bearings
							// pushed past ±π by subtracting the heading still land in a valid bin.
							thIdx = (int)(thIdx - Math.Floor(thIdx / (double)LidarKeyframe.ThBins) * LidarKeyframe.ThBins);
							float thDist = kf.ths[thIdx];
							double dist = Math.Sqrt(it.d2);
							// The cell counts as covered when it lies closer than the range the
							// keyframe stores for that bin.
							if (dist < thDist) {
								fits++;
							}
							// Because candidates are sorted by distance, the first covering
							// keyframe settles the cell as green.
							if (fits == 1) {
								break;
							}
						}
						if (fits > 0) {
							FillCell(navGR, (int)cellX, (int)cellY);
						}
					}
				}
			}
			if (showKeypoints) {
				foreach (var p in Configuration.conf.positioning) {
					if (p is LocatorTypes.LidarMapSettings lms) {
						LocatorTypes.LidarMap lm = (LocatorTypes.LidarMap)lms.GetInstance();
						// The frames are copied to an array before iterating.
						var frames = lm.frames.ToArray();
						foreach (var kf in frames) {
							float x = kf.Value.x;
							float y = kf.Value.y;
							// Keyframe origin in pixels, the inverse of the cell-to-world mapping
							// used above.
							double cX = (x - centerX) * scale + width / 2;
							double cY = -(y - centerY) * scale + height / 2;
							//coarse cull: skip frames that land well off-screen.
							if (cX > -300 && cX < width + 300 && cY > -300 && cY < height + 300 && kf.Value.pc != null) {
								double th = kf.Value.th / 180.0 * Math.PI;
								double cos = Math.Cos(th);
								double sin = Math.Sin(th);
								for (int i = 0; i < kf.Value.pc.Length; i++) {
									Vector2 pt = kf.Value.pc[i];
									float pkx = (float)(x + cos * pt.X - sin * pt.Y);
									float pky = (float)(y + sin * pt.X + cos * pt.Y);
									// Each transformed point is rounded to the nearest pixel and
									// drawn white over the occupancy colors.
									int pkX = (int)Math.Round((pkx - centerX) * scale + width / 2);
									int pkY = (int)Math.Round(-(pky - centerY) * scale + height / 2);
									totalBmp.SetPixel(pkX, pkY, navKeyFrames);
								}
							}
						}
					}
				}
			}
			return totalBmp;
		}
	}
}
