/*
 * Maps 2D "extern" coordinates into map coordinates using calibration sites, each pairing an
 * extern point with the cart's map position at the moment the site was placed. Whenever sites are
 * added, trimmed or loaded, Delaunay rebuilds a triangulation of them in extern space by
 * Bowyer-Watson insertion. Transform then interpolates barycentrically inside a triangle that
 * contains the query. Outside the mesh it extrapolates from the nearest site and its best-aligned
 * neighbour, or falls back to a rotation-plus-scale mapping. The triangles list stores positions
 * in the sites list, so it must be rebuilt after every change to sites. Sites are saved and loaded
 * as a JSON list of Remap records, and DrawUI places them and offers debug drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using CycleGUI;
using CycleGUI.API;
using DetourCore.CartDefinition;
using DetourCore.Debug;
using DetourCore.Types;
using DetourCore.UI;
using FundamentalLib.Utilities;
using Newtonsoft.Json;

namespace DetourCore.LocatorTypes
{
    /// <summary>
    /// Keeps two linked structures: sites, the calibration points, and triangles, whose members are
    /// positions in sites; any change to sites must be followed by Delaunay so those positions stay
    /// valid.
    /// </summary>
    public class Remapper : Locator
    {
        /// <summary>
        /// One calibration site as a keyframe; its handle is named H_ plus prefix plus id (for
        /// example H_remap_7), which is the form ExtractSelection parses back.
        /// </summary>
        public class RemapKF : Keyframe
        {
            public Remap remap;
            public CycleGUI.API.PutHandleIcon api;

            public override string prefix => "remap_";

            /// <summary>
            /// Creates the workspace handle icon at the map position divided by 1000, so a site at
            /// map (2500, -1000) appears at (2.5, -1, 0); api stays null until this runs, and later
            /// Remove calls go through it.
            /// </summary>
            public void InitAPI()
            {
                api = Workspace.AddProp(
                    new CycleGUI.API.PutHandleIcon
                    {
                        name = $"H_{prefix}{id}",
                        color = System.Drawing.Color.Black,
                        bgColor = System.Drawing.Color.Wheat,
                        icon = "\uF276",
                        position = new Vector3(remap.map_x / 1000f, remap.map_y / 1000f, 0)
                    });
                DetourUI.NotifyHandleAdded();
            }
        }

        /// <summary>
        /// Text summary of the latest Transform call, rewritten on every call to say which triangle
        /// or edge produced the result.
        /// </summary>
        [StatusMember(Name = "Remapping info")]
        public string info = "/";

        /// <summary>
        /// One pairing of an extern point with the map point it should translate to; this is the
        /// entire record written to and read from the JSON file.
        /// </summary>
        public class Remap
        {
            public float extern_x;
            public float extern_y;
            public float map_x;
            public float map_y;
        }

        private class TriangleIndices
        {
            public int i1, i2, i3;

            public TriangleIndices(int i1, int i2, int i3)
            {
                this.i1 = i1;
                this.i2 = i2;
                this.i3 = i3;
            }

            /// <summary>
            /// Equal when both hold the same three distinct indices in any order, so (1,2,3) equals
            /// (3,1,2); a triangle with a repeated index never compares equal, not even to itself.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is TriangleIndices other))
                    return false;

                return (i1 == other.i1 || i1 == other.i2 || i1 == other.i3) &&
                       (i2 == other.i1 || i2 == other.i2 || i2 == other.i3) &&
                       (i3 == other.i1 || i3 == other.i2 || i3 == other.i3) &&
                       (i1 != i2 && i2 != i3 && i1 != i3);
            }

            /// <summary>
            /// XOR ignores order, so triangles that are equal under Equals also share a hash.
            /// </summary>
            public override int GetHashCode()
            {
                return i1 ^ i2 ^ i3;
            }
        }

        /// <summary>
        /// Each entry indexes into sites; only Delaunay rebuilds this list.
        /// </summary>
        private List<TriangleIndices> triangles = new List<TriangleIndices>();
        private List<RemapKF> sites = new List<RemapKF>();

        public override void Start()
        {
        }

        /// <summary>
        /// Turns a clicked handle name such as H_remap_7 back into a selection on this locator; if
        /// no site has id 7, frame is null but the selection still names this map.
        /// </summary>
        public override UISelection ExtractSelection(string name)
        {
            if (name.StartsWith("H_remap_") &&
                int.TryParse(name.Substring("H_remap_".Length), out int kfId))
            {
                var found = sites.FirstOrDefault(p => p.id == kfId);
                return new()
                {
                    frame = found,
                    map = this
                };
            }

            return null;
        }

        /// <summary>
        /// Drops sites whose deletionType is 10, removing their handles first, then retriangulates
        /// because removal shifts the positions that triangles refer to.
        /// </summary>
        public override void Trim()
        {
            foreach (var p in this.sites) 
                if(p.deletionType == 10)
                    p.api.Remove();
            this.sites.RemoveAll(p => p.deletionType == 10);
            Delaunay();
        }

        public override void DrawUI(PanelBuilder pb, DetourUI detourUi)
        {
            var prefix = "H_" + settings.name + "_";
            var select = detourUi.selection.Where(p => p.map == this).ToArray();
            if (select.Length != 0)
            {
                if (select.Count() > 1)
                {
                    pb.Label($"Selected {select.Count()} places");
                }
                else
                {
                    var sel = select[0].frame as RemapKF;
                    pb.Label($"{sel.id} remap ({sel.remap.extern_x},{sel.remap.extern_y})->({sel.remap.map_x},{sel.remap.map_y})");
                }

                pb.Label($"Selected {select.Count()} places");
            }

            pb.Label("Map Path=" + settings.filename);
            if (pb.Button("Load Map") && pb.OpenFile("Load Map", "Remapping|*.json", out var f, settings.filename))
            {
                load(f);
                pb.Panel.Repaint();
            }

            if (pb.Button("Save Map") && pb.SaveFile("Save Map", "Remapping|*.json", out var fp, settings.filename))
            {
                save(fp);
                pb.Panel.Repaint();
            }

            // Option 0 is the mode in which Transform returns (0,0,false); any change is written
            // to detour.json immediately.
            if (pb.RadioButtons("Working mode", new[] { "Caliberation", "Output" }, ref settings.mode))
            {
                Configuration.ToFile("detour.json");
            }

            pb.Separator();
            pb.CheckBox("Debug", ref use_debug);
            if (use_debug)
            {
                if (pb.Button("Show Extern Triangulation"))
                {
                    VisualizeTriangulation(true); // Show extern coordinates
                }

                if (pb.Button("Clear Visualization"))
                {
                    ClearTriangulationVisualization();
                }

                pb.DragFloat("test_extern_x", ref test_x, 0.001f, -1, 1);
                pb.DragFloat("test_extern_y", ref test_y, 0.001f, -1, 1);
                // The sliders span -1..1 and are multiplied by 0.002, so test_x 0.5 queries extern
                // x 0.001. Calling Transform here also overwrites lastX, lastY, dt and info each
                // time the panel is drawn.
                var v = Transform(test_x * 0.002f, test_y * 0.002f);
                pb.Label($"{v.Item3}:{v.Item1}, {v.Item2}");
                var painter = Painter.GetPainter("debug-remapper");
                painter.Clear();
                // White marks the queried extern point scaled by 5000 (extern 0.001 becomes 5);
                // orange marks the returned map point as returned.
                painter.DrawDot(Color.White, new Vector3(lastX * scale, lastY * scale, 0), 5f);
                painter.DrawDot(Color.Orange, new Vector3(v.Item1, v.Item2, 0), 5f);
            }

            pb.Separator();

            if (pb.Button($"Place site here"))
            {
                // Pairs the extern point of the most recent Transform call with the cart's latest
                // map position, so Transform must already have received the current extern reading
                // when this is pressed.
                var newSite = new Remap
                {
                    extern_x = lastX,
                    extern_y = lastY,
                    map_x = CartLocation.latest.x,
                    map_y = CartLocation.latest.y
                };

                bool foundExisting = false;
                
                // Search for existing sites within 1000 units and remove them
                for (int i = this.sites.Count - 1; i >= 0; i--)
                {
                    // Distance is measured in map coordinates and compared squared: a site 600
                    // away gives 360000, which is below 1000000, so that site is replaced. The
                    // loop runs backwards so RemoveAt does not skip the following entry.
                    float distSq = (this.sites[i].remap.map_x - newSite.map_x) * (this.sites[i].remap.map_x - newSite.map_x) +
                                   (this.sites[i].remap.map_y - newSite.map_y) * (this.sites[i].remap.map_y - newSite.map_y);
                    if (distSq < 1000f * 1000f)
                    {
                        this.sites[i].api.Remove();
                        this.sites.RemoveAt(i);
                        foundExisting = true;
                    }
                }

                var s = new RemapKF()
                {
                    remap = newSite
                };
                this.sites.Add(s);
                s.InitAPI();
                // The new site only takes part in interpolation once it is in triangles, hence the
                // immediate rebuild.
                Delaunay();
                
                if (foundExisting)
                {
                    D.Log($"Replaced existing site(s) within 1000 units of new site at ({newSite.map_x}, {newSite.map_y})");
                }
            }

            pb.Label($"Total {sites.Count} places");
        }

        /// <summary>
        /// Returns the circumcenter x and y and the squared radius, all in extern space; d is twice
        /// the edge cross product. Example: a(0,0), b(2,0), c(0,2) gives d=8, center (1,1), r2=2.
        /// </summary>
        private (float, float, float) ComputeCircumcircle(Remap a, Remap b, Remap c)

        {
            // Compute the circumcenter of a triangle
            float d = (a.extern_x * (b.extern_y - c.extern_y) +
                       b.extern_x * (c.extern_y - a.extern_y) +
                       c.extern_x * (a.extern_y - b.extern_y)) * 2;

            // A squared radius of float.MaxValue makes IsPointInCircumcircle report any ordinary
            // point as inside, so Delaunay removes such a flat triangle on the next insertion.
            if (Math.Abs(d) < 1e-6)
                // Degenerate triangle, use a large circle
                return (0, 0, float.MaxValue);

            float ax = a.extern_x, ay = a.extern_y;
            float bx = b.extern_x, by = b.extern_y;
            float cx = c.extern_x, cy = c.extern_y;

            float ax2 = ax * ax, ay2 = ay * ay;
            float bx2 = bx * bx, by2 = by * by;
            float cx2 = cx * cx, cy2 = cy * cy;

            float cxv = ((ax2 + ay2) * (by - cy) + (bx2 + by2) * (cy - ay) + (cx2 + cy2) * (ay - by)) / d;
            float cyv = ((ax2 + ay2) * (cx - bx) + (bx2 + by2) * (ax - cx) + (cx2 + cy2) * (bx - ax)) / d;

            // Calculate squared radius
            float dx = cxv - ax;
            float dy = cyv - ay;
            float r2 = dx * dx + dy * dy;

            return (cxv, cyv, r2);
        }

        private bool IsPointInCircumcircle(Remap point, Remap a, Remap b, Remap c)
        {
            // Check if a point lies inside the circumcircle of a triangle
            var (cx, cy, r2) = ComputeCircumcircle(a, b, c);

            float dx = point.extern_x - cx;
            float dy = point.extern_y - cy;
            float dist2 = dx * dx + dy * dy;

            // Strict comparison: a point exactly on the circle counts as outside and its triangle
            // is kept.
            return dist2 < r2;
        }

        /// <summary>
        /// Counts the vertices of t1 found in t2; exactly two means a shared edge, while one, zero
        /// or three (the same triangle) do not.
        /// </summary>
        private bool SharesEdge(TriangleIndices t1, TriangleIndices t2)
        {
            // Check if two triangles share a common edge
            int sharedVertices = 0;

            if (t1.i1 == t2.i1 || t1.i1 == t2.i2 || t1.i1 == t2.i3) sharedVertices++;
            if (t1.i2 == t2.i1 || t1.i2 == t2.i2 || t1.i2 == t2.i3) sharedVertices++;
            if (t1.i3 == t2.i1 || t1.i3 == t2.i2 || t1.i3 == t2.i3) sharedVertices++;

            return sharedVertices == 2;
        }

        /// <summary>
        /// Twice the signed area of a, b, c in extern coordinates; positive when a to b to c turns
        /// counter-clockwise in a y-up frame.
        /// </summary>
        private float Cross(Remap a, Remap b, Remap c)
        {
            return (b.extern_x - a.extern_x) * (c.extern_y - a.extern_y) - (b.extern_y - a.extern_y) * (c.extern_x - a.extern_x);
        }

        /// <summary>
        /// Index of the smallest extern_x, with ties within 1e-6 broken by the smaller extern_y;
        /// returns 0 for an empty or one-item list.
        /// </summary>
        private int FindMinXPoint(List<Remap> points)
        {
            int idx = 0;
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].extern_x < points[idx].extern_x ||
                    (Math.Abs(points[i].extern_x - points[idx].extern_x) < 1e-6 && points[i].extern_y < points[idx].extern_y))
                {
                    idx = i;
                }
            }

            return idx;
        }

        /// <summary>
        /// Rebuilds triangles from scratch in extern space. It temporarily appends three
        /// super-triangle sites to sites, so anything reading sites during the call sees them; they
        /// are removed again before the method returns.
        /// </summary>
        private void Delaunay()
        {
            // Clear existing triangles
            triangles.Clear();

            // Need at least 3 points to triangulate
            if (sites.Count < 3)
            {
                // With fewer than 3 sites, triangles stays empty and Transform goes straight to
                // the edge fallback.
                D.Log($"Need at least 3 sites for Delaunay triangulation, have {sites.Count}");
                return;
            }

            // Get bounds to create super triangle
            float minX = sites[0].remap.extern_x, minY = sites[0].remap.extern_y;
            float maxX = minX, maxY = minY;
            foreach (var p in sites)
            {
                minX = Math.Min(minX, p.remap.extern_x);
                minY = Math.Min(minY, p.remap.extern_y);
                maxX = Math.Max(maxX, p.remap.extern_x);
                maxY = Math.Max(maxY, p.remap.extern_y);
            }

            // Add super triangle vertices
            float dx = maxX - minX, dy = maxY - minY;
            // The super triangle reaches 20 times the larger extent around the bounds center. For
            // x 0..2 and y 0..1, dmax is 2 and the center (1,0.5), giving corners (-39,-1.5),
            // (1,40.5) and (41,-1.5). If all sites coincide, dmax is 0 and the corners collapse
            // onto the center.
            float dmax = Math.Max(dx, dy);
            float midx = (minX + maxX) / 2f, midy = (minY + maxY) / 2f;

            // Create super triangle vertices
            int preCount = this.sites.Count;
            var st1 = new RemapKF()
                {
                    id = -1,
                    remap = new ()
                    {
                        extern_x = midx - 20 * dmax,
                        extern_y = midy - dmax,
                        map_x = 0,
                        map_y = 0
                    }
                };

            var st2 = new RemapKF()
                {
                    id = -2,
                    remap = new ()
                    {
                        extern_x = midx,
                        extern_y = midy + 20 * dmax,
                        map_x = 0,
                        map_y = 0
                    }
                };

            var st3 = new RemapKF()
                {
                    id = -3,
                    remap = new ()
                    {
                        extern_x = midx + 20 * dmax,
                        extern_y = midy - dmax,
                        map_x = 0,
                        map_y = 0
                    }
                };

            // Add the super triangle to our triangle list
            this.sites.Add(st1);
            this.sites.Add(st2);
            this.sites.Add(st3);
            triangles.Add(new TriangleIndices(preCount, preCount + 1, preCount + 2));

            // Incrementally add points
            for (int i = 0; i < preCount; i++)
            {
                // Find all triangles whose circumcircle contains this point
                var badEdges = new List<(int, int)>();
                // Walks backwards so that RemoveAt(j) does not shift triangles not yet visited;
                // each removed triangle contributes its three edges in vertex order.
                for (int j = triangles.Count - 1; j >= 0; j--)
                {
                    var triangle = triangles[j];

                    // Check if point is in circumcircle
                    if (IsPointInCircumcircle(sites[i].remap,
                            sites[triangle.i1].remap,
                            sites[triangle.i2].remap,
                            sites[triangle.i3].remap))
                    {
                        // Add the triangle's edges to badEdges
                        badEdges.Add((triangle.i1, triangle.i2));
                        badEdges.Add((triangle.i2, triangle.i3));
                        badEdges.Add((triangle.i3, triangle.i1));
                        
                        // Remove the triangle
                        triangles.RemoveAt(j);
                    }
                }

                // Find boundary of the polygonal hole
                var boundaryEdges = new List<(int, int)>();
                foreach (var edge in badEdges)
                {
                    bool isBoundary = true;
                    // Check if this is shared with any other bad edge
                    if (badEdges.Any(e => e.Item1 == edge.Item2 && e.Item2 == edge.Item1))
                        isBoundary = false;

                    if (isBoundary)
                        boundaryEdges.Add(edge);
                }

                // Connect the new point to each boundary edge to form new triangles
                foreach (var (e1, e2) in boundaryEdges)
                {
                    // Each new triangle keeps the boundary edge's vertex order and adds the
                    // inserted site as its third vertex.
                    triangles.Add(new TriangleIndices(e1, e2, i));
                }
            }

            // Remove triangles containing super triangle vertices
            for (int i = triangles.Count - 1; i >= 0; i--)
            {
                var triangle = triangles[i];
                // Any triangle touching a super vertex is discarded, leaving only triangles whose
                // three vertices are real sites.
                if (triangle.i1 >= preCount || triangle.i2 >= preCount || triangle.i3 >= preCount)
                    triangles.RemoveAt(i);
            }

            // Remove super triangle vertices
            sites.RemoveAt(preCount + 2);
            // Removing the highest position first keeps preCount+1 and preCount valid for the
            // following calls; afterwards sites again holds exactly the preCount real sites.
            sites.RemoveAt(preCount + 1);
            sites.RemoveAt(preCount + 0);

            D.Log($"Generated {triangles.Count} triangles from {sites.Count} sites.");
        }

        /// <summary>
        /// Z component of the 2D cross product, used here as an orientation sign.
        /// </summary>
        private float CrossProduct(float x1, float y1, float x2, float y2)
        {
            return x1 * y2 - x2 * y1;
        }

        /// <summary>
        /// True when the three cross products around the point share a sign, which works for either
        /// winding order of a, b, c; zero is grouped with the positive values.
        /// </summary>
        private bool IsPointInTriangle(float px, float py, Remap a, Remap b, Remap c)
        {
            float v0x = a.extern_x - px, v0y = a.extern_y - py;
            float v1x = b.extern_x - px, v1y = b.extern_y - py;
            float v2x = c.extern_x - px, v2y = c.extern_y - py;

            float c1 = CrossProduct(v0x, v0y, v1x, v1y);
            float c2 = CrossProduct(v1x, v1y, v2x, v2y);
            float c3 = CrossProduct(v2x, v2y, v0x, v0y);

            bool has_same_sign = (c1 >= 0) == (c2 >= 0) && (c2 >= 0) == (c3 >= 0);
            return has_same_sign;
        }

        /// <summary>
        /// Applies the query's barycentric weights in extern space to the three map points. Outside
        /// the triangle some weights turn negative and the same formula extrapolates linearly,
        /// which InterpolateOutside relies on. Example: extern (0,0),(1,0),(0,1) mapped to
        /// (1000,0),(2000,0),(1000,1000); the query (0.25,0.25) gets weights 0.5, 0.25, 0.25 and
        /// maps to (1250,250).
        /// </summary>
        private (float, float) InterpolateWithinTriangle(float px, float py, 
            Remap r1, Remap r2, Remap r3)
        {
            float x1 = r1.extern_x, y1 = r1.extern_y;
            float x2 = r2.extern_x, y2 = r2.extern_y;
            float x3 = r3.extern_x, y3 = r3.extern_y;

            // Compute barycentric coordinates more efficiently
            float denom = (y2 - y3) * (x1 - x3) + (x3 - x2) * (y1 - y3);
            // denom is the edge cross product; below 1e-20 the triangle has no area and the plain
            // average of its map points is returned.
            if (Math.Abs(denom) < 1e-20)
            {
                // Degenerate triangle, return average
                return ((r1.map_x + r2.map_x + r3.map_x) / 3.0f,
                        (r1.map_y + r2.map_y + r3.map_y) / 3.0f);
            }

            float lambda1 = ((y2 - y3) * (px - x3) + (x3 - x2) * (py - y3)) / denom;
            float lambda2 = ((y3 - y1) * (px - x3) + (x1 - x3) * (py - y3)) / denom;
            float lambda3 = 1.0f - lambda1 - lambda2;

            // Linear interpolation in map coordinate space
            float mapX = lambda1 * r1.map_x + lambda2 * r2.map_x + lambda3 * r3.map_x;
            float mapY = lambda1 * r1.map_y + lambda2 * r2.map_y + lambda3 * r3.map_y;

            return (mapX, mapY);
        }

        /// <summary>
        /// Picks the nearest site, then the triangulation neighbour whose direction from it best
        /// matches the direction to the query. Example: nearest site (0,0), query (1,0.1),
        /// neighbours (1,0) and (0,1) score about 0.995 and 0.0995, so (1,0) is chosen.
        /// </summary>
        private (RemapKF, RemapKF) FindClosestEdgePoints(float px, float py)
        {
            // Find the closest site and its best-aligned neighbour
            if (sites.Count <= 1)
            {
                // A single site is returned twice, which InterpolateOutside treats as a constant
                // mapping; an empty list gives two nulls.
                if (sites.Count == 1)
                    return (sites[0], sites[0]);
                return (null, null);
            }

            // Fallback: If no triangles exist, find two closest sites
            if (triangles.Count == 0)
            {
                return FindTwoClosestSites(px, py);
            }

            // Find the closest site to the queried point
            RemapKF closestSite = null;
            float minDistance = float.MaxValue;
            // The comparison below is strict, so on equal distances the earliest site is kept.
            int closestSiteIndex = -1;

            for (int i = 0; i < sites.Count; i++)
            {
                var site = sites[i];
                float dx = site.remap.extern_x - px;
                float dy = site.remap.extern_y - py;
                float distance = dx * dx + dy * dy;

                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestSite = site;
                    closestSiteIndex = i;
                }
            }

            if (closestSite == null)
                return (null, null);

            // Calculate normalized query vector from closest site to query point
            float queryVectorX = px - closestSite.remap.extern_x;
            float queryVectorY = py - closestSite.remap.extern_y;
            float queryVectorLength = (float)Math.Sqrt(queryVectorX * queryVectorX + queryVectorY * queryVectorY);

            // At the site itself the direction is undefined, so the site is returned twice and its
            // own map point is used.
            if (queryVectorLength < 1e-6f) // Query point is exactly at the closest site
            {
                return (closestSite, closestSite);
            }

            // Normalize query vector
            queryVectorX /= queryVectorLength;
            queryVectorY /= queryVectorLength;

            // Find all sites connected to the closest site via triangles
            var connectedSites = new List<(int siteIndex, float dotProduct)>();

            // Collects every vertex that shares a triangle with the closest site; a neighbour
            // usually appears in two triangles, and AddEdgeIfNotExists keeps only one entry.
            foreach (var triangle in triangles)
            {
                bool containsClosestSite = triangle.i1 == closestSiteIndex || 
                                           triangle.i2 == closestSiteIndex || 
                                           triangle.i3 == closestSiteIndex;

                if (!containsClosestSite) continue;

                // Add the other two vertices of the triangle
                if (triangle.i1 == closestSiteIndex)
                {
                    AddEdgeIfNotExists(connectedSites, closestSiteIndex, triangle.i2, queryVectorX, queryVectorY);
                    AddEdgeIfNotExists(connectedSites, closestSiteIndex, triangle.i3, queryVectorX, queryVectorY);
                }
                else if (triangle.i2 == closestSiteIndex)
                {
                    AddEdgeIfNotExists(connectedSites, closestSiteIndex, triangle.i1, queryVectorX, queryVectorY);
                    AddEdgeIfNotExists(connectedSites, closestSiteIndex, triangle.i3, queryVectorX, queryVectorY);
                }
                else // triangle.i3 == closestSiteIndex
                {
                    AddEdgeIfNotExists(connectedSites, closestSiteIndex, triangle.i1, queryVectorX, queryVectorY);
                    AddEdgeIfNotExists(connectedSites, closestSiteIndex, triangle.i2, queryVectorX, queryVectorY);
                }
            }

            // Reached when the closest site lies in no triangle, or when all its edges are shorter
            // than 1e-6.
            if (connectedSites.Count == 0)
            {
                // No connected sites found, fallback to two closest sites
                return FindTwoClosestSites(px, py);
            }

            // Find the connected site whose edge vector has the largest dot product with query vector
            int bestSiteIndex = 0;
            // The highest dot product wins and ties keep the first found; the winner can have a
            // negative score, pointing away from the query, when no neighbour lies toward it.
            float bestDotProduct = connectedSites[0].dotProduct;

            for (int i = 1; i < connectedSites.Count; i++)
            {
                if (connectedSites[i].dotProduct > bestDotProduct)
                {
                    bestDotProduct = connectedSites[i].dotProduct;
                    bestSiteIndex = i;
                }
            }

            int secondClosestSiteIndex = connectedSites[bestSiteIndex].siteIndex;
            return (closestSite, sites[secondClosestSiteIndex]);
        }

        /// <summary>
        /// Records toIndex with the cosine between the unit edge from fromIndex and the unit query
        /// vector, a value in -1..1; indices already listed and zero-length edges are skipped.
        /// </summary>
        private void AddEdgeIfNotExists(List<(int siteIndex, float dotProduct)> edges, int fromIndex, int toIndex, float queryVectorX, float queryVectorY)
        {
            // Check if this edge already exists
            if (edges.Any(e => e.siteIndex == toIndex))
                return;

            // Calculate edge direction vector from 'from' to 'to'
            float edgeX = sites[toIndex].remap.extern_x - sites[fromIndex].remap.extern_x;
            float edgeY = sites[toIndex].remap.extern_y - sites[fromIndex].remap.extern_y;

            // Normalize edge vector
            float edgeLength = (float)Math.Sqrt(edgeX * edgeX + edgeY * edgeY);
            if (edgeLength < 1e-6f)
                return; // Degenerate edge

            edgeX /= edgeLength;
            edgeY /= edgeLength;

            // Calculate dot product between normalized edge vector and normalized query vector
            float dotProduct = queryVectorX * edgeX + queryVectorY * edgeY;

            edges.Add((toIndex, dotProduct));
        }

        /// <summary>
        /// A single pass keeps the two smallest squared distances, and a site tied with the current
        /// nearest becomes second. One site is returned twice; no sites give two nulls.
        /// </summary>
        private (RemapKF, RemapKF) FindTwoClosestSites(float px, float py)
        {
            // Find two closest sites directly
            if (sites.Count == 0)
                return (null, null);

            if (sites.Count == 1)
                return (sites[0], sites[0]);

            RemapKF firstClosest = null;
            RemapKF secondClosest = null;
            float firstMinDist = float.MaxValue;
            float secondMinDist = float.MaxValue;

            foreach (var site in sites)
            {
                float dx = site.remap.extern_x - px;
                float dy = site.remap.extern_y - py;
                float dist = dx * dx + dy * dy;

                if (dist < firstMinDist)
                {
                    // New closest site, shift the old closest to second closest
                    secondMinDist = firstMinDist;
                    secondClosest = firstClosest;

                    // Set new closest
                    firstMinDist = dist;
                    firstClosest = site;
                }
                else if (dist < secondMinDist)
                {
                    // Only update second closest
                    secondMinDist = dist;
                    secondClosest = site;
                }
            }

            return (firstClosest, secondClosest);
        }

        /// <summary>
        /// Extrapolates through the first triangle that contains both endpoints, taking as third
        /// vertex whichever index matches neither. It falls back to RigidTransform when no such
        /// triangle exists, which can happen when the pair came from FindTwoClosestSites. Null
        /// endpoints return the input unchanged.
        /// </summary>
        private (float, float) InterpolateOutside(float px, float py, 
            RemapKF s1, RemapKF s2)
        {
            if (s1 == null || s2 == null)
                return (px, py);

            // If same vertex, return its mapped position
            if (s1 == s2)
            {
                return (s1.remap.map_x, s1.remap.map_y);
            }

            // Find a triangle containing both vertices
            int s1Index = sites.IndexOf(s1);
            int s2Index = sites.IndexOf(s2);

            if (s1Index < 0 || s2Index < 0)
            {
                D.Log("Edge vertices not found in sites list, using rigid transform");
                return RigidTransform(px, py, s1.remap, s2.remap);
            }

            // Find the third vertex that forms a triangle
            foreach (var tri in triangles)
            {
                bool hasS1 = tri.i1 == s1Index || tri.i2 == s1Index || tri.i3 == s1Index;
                bool hasS2 = tri.i1 == s2Index || tri.i2 == s2Index || tri.i3 == s2Index;

                if (hasS1 && hasS2)
                {
                    // Found a triangle containing both vertices
                    int thirdIndex;
                    if (tri.i1 != s1Index && tri.i1 != s2Index)
                        thirdIndex = tri.i1;
                    else if (tri.i2 != s1Index && tri.i2 != s2Index)
                        thirdIndex = tri.i2;
                    else
                        thirdIndex = tri.i3;

                    var s3 = sites[thirdIndex];

                    // Use triangle interpolation for stable transform
                    return InterpolateWithinTriangle(px, py, s1.remap, s2.remap, s3.remap);
                }
            }

            // Fallback to rigid transform if no triangle found
            D.Log("No triangle found containing edge vertices, using rigid transform");
            return RigidTransform(px, py, s1.remap, s2.remap);
        }

        /// <summary>
        /// A two-site mapping: the query's offset from s1 is rotated by the angle between the
        /// extern and map edge vectors, scaled by their length ratio and added to s1's map point.
        /// Example: s1 extern (0,0) map (100,100), s2 extern (1,0) map (100,300) gives scale 200
        /// and a 90° turn, so query (1,0) maps to (100,300), exactly s2.
        /// </summary>
        private (float, float) RigidTransform(float px, float py, 
            Remap s1, Remap s2)
        {
            float dEx = s2.extern_x - s1.extern_x;
            float dEy = s2.extern_y - s1.extern_y;
            float externVectorLengthSquare = dEx * dEx + dEy * dEy;

            // Calculate vector differences in original space
            float dMx = s2.map_x - s1.map_x;
            float dMy = s2.map_y - s1.map_y;
            float mapVectorLengthSquare = dMx * dMx + dMy * dMy;

            // Vector from first site to query point
            float dpx = px - s1.extern_x;
            float dpy = py - s1.extern_y;

            // Below 1e-10 squared extern length the length ratio is unusable, so s1's map point is
            // returned.
            if (externVectorLengthSquare < 0.0000000001f)
            {
                // Sites are too close, use the first site's mapped position
                return (s1.map_x, s1.map_y);
            }

            // Calculate the scale factor
            float scale = (float)Math.Sqrt(mapVectorLengthSquare / externVectorLengthSquare);

            // Calculate the angle between vectors
            float extAngle = (float)Math.Atan2(dEy, dEx);
            float mapAngle = (float)Math.Atan2(dMy, dMx);
            float angleDiff = mapAngle - extAngle;

            // Apply rotation
            float cosAngle = (float)Math.Cos(angleDiff);
            float sinAngle = (float)Math.Sin(angleDiff);

            // Transform the point
            float localX = (dpx * cosAngle - dpy * sinAngle) * scale;
            float localY = (dpx * sinAngle + dpy * cosAngle) * scale;

            // Add to the original site position
            float resultX = s1.map_x + localX;
            float resultY = s1.map_y + localY;

            return (resultX, resultY);
        }

        /// <summary>
        /// Maps an extern point to map coordinates, and the bool reports whether a remapping was
        /// applied. Every call records the point in lastX and lastY, stamps dt and resets info, so
        /// it also supplies the extern reading used when placing sites.
        /// </summary>
        public (float, float, bool) Transform(float x_i, float y_i)
        {
            dt = DateTime.Now;
            lastX = x_i;
            lastY = y_i;
            info = "no/transform";
            // Mode 0 is the first radio option in DrawUI; the query is still recorded above, but
            // (0,0,false) is returned.
            if (settings.mode == 0)
                return (0, 0, false);
            if (sites.Count < 2)
            {
                // Not enough sites for transformation
                D.Log($"Remapper {settings.name}: Insufficient sites ({sites.Count}) for transformation.");
                info = "insufficient/sites";
                return (x_i, y_i, false);
            }

            // First, check if we can use triangles
            if (triangles.Count > 0)
            {
                // Iterate through all triangles to find one containing the point
                foreach (var tri in triangles)
                {
                    var s1 = sites[tri.i1];
                    var s2 = sites[tri.i2];
                    var s3 = sites[tri.i3];

                    if (IsPointInTriangle(x_i, y_i, s1.remap, s2.remap, s3.remap))
                    {
                        var (mx, my) = InterpolateWithinTriangle(x_i, y_i, s1.remap, s2.remap, s3.remap);
                        info = $"tr({s1.id}-{s2.id}-{s3.id}):{mx:0.0},{my:0.0}";
                        return (mx, my, true);
                    }
                }
            }

            // Fallback: handle outside convex hull based on site count
            if (sites.Count >= 2)
            {
                // Reached when the point is outside every triangle or there are no triangles; the
                // result is extrapolated from the nearest site and its chosen neighbour.
                var (s1, s2) = FindClosestEdgePoints(x_i, y_i);
                var (mx, my) = InterpolateOutside(x_i, y_i, s1, s2);
                info = $"edge({s1.id}-{s2.id}):{mx:0.0},{my:0.0}";
                return (mx, my, true);
            }

            // Anything else, return original point
            return (x_i, y_i, false);
        }

        /// <summary>
        /// Replaces all sites with the file's contents, rebuilding handles and triangulation, and
        /// records the filename only on success; any read or parse error posts a diagnosis and
        /// returns false.
        /// </summary>
        public bool load(string filename)
        {
            try
            {
                // A file containing JSON null gives an empty list rather than an exception. It is
                // read before the old handles are removed, so a bad file leaves the old sites.
                var sites = (JsonConvert.DeserializeObject<List<Remap>>(File.ReadAllText(filename)) ?? new List<Remap>()).Select(p => new RemapKF
                {
                    remap = p
                }).ToList();
                // The local sites shadows the field; this.sites is still the old list, whose
                // handles are removed here.
                foreach (var p in this.sites)
                    p.api.Remove();
                this.sites = sites;
                for (var i = 0; i < this.sites.Count; i++)
                {
                    var s = this.sites[i];
                    s.InitAPI();
                }

                Delaunay();
            }
            catch (Exception e)
            {
                Misc.Diagnosis.Post("Bad remap file " + filename + ", ex=" + e.FormatEx());
                return false;
            }

            this.settings.filename = filename;
            return true;
        }

        /// <summary>
        /// Writes only the Remap records, so ids and handles are recreated on load; the
        /// configuration is saved too, so the new filename persists.
        /// </summary>
        public void save(string filename)
        {
            File.WriteAllText(filename,
                JsonConvert.SerializeObject(this.sites.Select(p => p.remap), Newtonsoft.Json.Formatting.Indented));
            this.settings.filename = filename;
            Configuration.ToFile("detour.json");
        }

        // Debug visualization for triangulation edges
        void VisualizeTriangulation(bool useExternCoords)
        {
            // Clear previous visualization
            ClearTriangulationVisualization();

            if (triangles.Count == 0)
            {
                D.Log("No triangles to visualize");
                return;
            }

            // Increases by three per triangle, giving each edge line its own number.
            int edgeId = 0;

            // Visualize each triangle edge
            foreach (var tri in triangles)
            {
                var s1 = sites[tri.i1].remap;
                var s2 = sites[tri.i2].remap;
                var s3 = sites[tri.i3].remap;

                DrawTriangleEdge(s1, s2, edgeId++, useExternCoords);
                DrawTriangleEdge(s2, s3, edgeId++, useExternCoords);
                DrawTriangleEdge(s3, s1, edgeId++, useExternCoords);
            }

            // Visualize each segment from site to its corresponding offset
            foreach (var p in this.sites)
            {
                var s1 = p.remap;
                var line = new PutStraightLine
                {
                    name = $"tri_edge_{settings.name}_ext_{p.id}",
                    start = new Vector3(s1.extern_x * scale, s1.extern_y * scale, 0.15f),
                    end = new Vector3(s1.map_x / 1000f, s1.map_y / 1000f, 0),
                    width = 1,
                    dashDensity = 2,
                    color = Color.Cyan
                };
                Workspace.Prop(line);
            }

            string coordSystem = useExternCoords ? "extern" : "map";
            D.Log($"Visualized {triangles.Count} triangles ({edgeId} edges) using {coordSystem} coordinates");
        }

        /// <summary>
        /// In extern mode the edge is drawn red and scaled by 5000; otherwise it uses map points
        /// divided by 1000 at height 0.1, drawn yellow. Every name begins with tri_edge_ plus
        /// settings.name, so ClearTriangulationVisualization removes them all.
        /// </summary>
        void DrawTriangleEdge(Remap a, Remap b, int id, bool useExternCoords)
        {
            Vector3 startPos, endPos;
            Color edgeColor;

            if (useExternCoords)
            {
                startPos = new Vector3(a.extern_x * scale, a.extern_y * scale, 0.15f);
                endPos = new Vector3(b.extern_x * scale, b.extern_y * scale, 0.15f);
                edgeColor = Color.Red;
                var line = new PutStraightLine
                {
                    name = $"tri_edge_{settings.name}_ext_{id}",
                    start = new Vector3(a.extern_x * scale, a.extern_y * scale, 0.15f),
                    end = new Vector3(b.extern_x * scale, b.extern_y * scale, 0.15f),
                    width = 1,
                    dashDensity = 2,
                    color = Color.Red
                };
                Workspace.Prop(line);
            }
            else
            {
                startPos = new Vector3(a.map_x / 1000f, a.map_y / 1000f, 0.1f);
                endPos = new Vector3(b.map_x / 1000f, b.map_y / 1000f, 0.1f);
                edgeColor = Color.Yellow;
            }
            string coordPrefix = useExternCoords ? "extern" : "map";

            var arrow = new PutStraightLine
            {
                name = $"tri_edge_{settings.name}_{coordPrefix}_{id}",
                start = startPos,
                end = endPos,
                width = 1,
                dashDensity = 2,
                color = edgeColor
            };
            Workspace.Prop(arrow);
        }

        /// <summary>
        /// The per-site offset lines share this prefix and are removed as well.
        /// </summary>
        void ClearTriangulationVisualization()
        {
            // Remove all objects with "tri_edge_" prefix using pattern matching
            WorkspaceProp.RemoveNamePattern("tri_edge_" + settings.name + "_*");
        }

        /// <summary>
        /// Distance from a point to a segment: param projects the point onto the line and is
        /// clamped to 0..1, so beyond either end the endpoint is used. Example: segment (0,0)-(2,0)
        /// with point (3,1) gives param 1.5, clamped to (2,0), distance √2. A zero-length segment
        /// leaves param at -1 and measures to (x1,y1).
        /// </summary>
        float DistanceToLine(float px, float py, float x1, float y1, float x2, float y2)
        {
            float A = px - x1;
            float B = py - y1;
            float C = x2 - x1;
            float D = y2 - y1;

            float dot = A * C + B * D;
            float lenSq = C * C + D * D;
            float param = -1;

            if (lenSq != 0)
                param = dot / lenSq;

            float xx, yy;

            if (param < 0)
            {
                xx = x1;
                yy = y1;
            }
            else if (param > 1)
            {
                xx = x2;
                yy = y2;
            }
            else
            {
                xx = x1 + param * C;
                yy = y1 + param * D;
            }

            float dx = px - xx;
            float dy = py - yy;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        
        /// <summary>
        /// Extern coordinates of the latest Transform call; "Place site here" pairs them with the
        /// cart position.
        /// </summary>
        [StatusMember(Name = "Last Querying X")]
        public float lastX;
        [StatusMember(Name = "Last Querying Y")]
        public float lastY;
        [StatusMember(Name = "Last Querying Time")]
        public DateTime dt;
        /// <summary>
        /// Its mode, name and filename drive Transform, prop naming, and load/save respectively.
        /// </summary>
        public RemapperSettings settings;
        
        bool use_debug;
        /// <summary>
        /// Multiplier for drawing extern coordinates; map coordinates are instead divided by 1000
        /// when drawn.
        /// </summary>
        const float scale = 5000f;
        float test_x, test_y;
    }
}
