/*
 * Turns stacked planar layers of closed contours into extrusion toolpaths, and then into G-code
 * text or a binary STL preview of the deposited filament. Build validates the parameters, parses
 * the wall and fill pattern specs, and runs BuildLayer on every layer in parallel. Each layer's
 * walls are offset rings built along its oriented contours. Its fill lines are generated over the
 * layer's bounding square, clipped to the contours through an edge index, and ordered
 * nearest-neighbour from the last wall point. The resulting ToolPath list is the only input GCode,
 * FilamentUsed, TubeRings and WriteStl need, so Build must run first; none of them modifies it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MorphoPath
{
    // Noyau géométrique pur : aucune dépendance à Rhino ni à Grasshopper.
    //   couches planes → murs modulés et lignes de remplissage → découpe par
    //   la silhouette → ordonnancement et bascule d'outil → G-code / STL.
    public static class Engine
    {
        /// <summary>
        /// Full turn in radians, used as the period factor of every sine pattern and for angle
        /// steps around circles.
        /// </summary>
        private const double PI2 = 2 * Math.PI;
        /// <summary>
        /// Golden angle in radians, about 2.39996 (about 137.5 degrees), used as the per-seed
        /// angular step of the phyllotaxis fill.
        /// </summary>
        private static readonly double GOLDEN = Math.PI * (3 - Math.Sqrt(5));
        /// <summary>
        /// Invariant culture so every number written into G-code uses a dot as the decimal
        /// separator, whatever the machine locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Wall pattern names that Parse accepts; WallOffset must handle each of them, and "braid"
        /// also changes the loop count in WallLoops.
        /// </summary>
        public static readonly string[] Walls =
            { "zigzag", "sine", "saw", "square", "wave", "oscillate", "weave", "braid", "random" };
        /// <summary>
        /// Fill pattern names that Parse accepts; FillLines dispatches on each of them, and the
        /// three surface names go to Tpms.
        /// </summary>
        public static readonly string[] Fills =
            { "diagonal", "crosshatch", "weave", "spiral", "radial", "phyllo",
              "cellular", "gyroid", "schwarz", "diamond", "flow", "random" };
        /// <summary>
        /// Tool assignment modes checked by Build before anything else and resolved per path by
        /// ToolFor.
        /// </summary>
        public static readonly string[] ToolModes = { "split", "bands", "strands", "single" };

        // "a/b/c" par couche (cycle), "+" combine plusieurs motifs. "none" =
        // contour simple (wall) ou aucun motif sur la couche (fill).
        public static List<List<string>> Parse(string spec, string[] known)
        {
            // One inner list per slash-separated group; callers index it with the layer index
            // modulo its count, so the groups repeat over the layers.
            var groups = new List<List<string>>();
            // An empty or null spec becomes "none", giving one empty group, so the result is never
            // an empty outer list and the modulo in BuildLayer is safe.
            foreach (var grp in (string.IsNullOrEmpty(spec) ? "none" : spec).ToLowerInvariant()
                                       .Replace(" ", "").Split('/'))
            {
                // Empty items and "none" are dropped, so "sine+saw/none" yields [[sine, saw], []]
                // and "none" alone yields one empty list, meaning a plain contour or no fill.
                var names = grp.Split('+').Where(x => x.Length > 0 && x != "none").ToList();
                foreach (var n in names)
                    if (Array.IndexOf(known, n) < 0)
                        throw new ArgumentException("motif inconnu '" + n + "' (choix : " + string.Join(", ", known) + ")");
                groups.Add(names);
            }
            return groups;
        }

        // ---- Géométrie plane ----

        private static double Area(List<V2> p)
        {
            // Shoelace formula: the result is signed, positive for counter-clockwise rings, for
            // example 1 for (0,0),(1,0),(1,1),(0,1) and -1 for the reverse order.
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                // Pairs each vertex with its predecessor, wrapping to the last one for i = 0, so
                // the ring is closed without repeating its first point.
                var p0 = p[(i - 1 + p.Count) % p.Count]; var p1 = p[i];
                a += p0.X * p1.Y - p1.X * p0.Y;
            }
            return 0.5 * a;
        }

        /// <summary>
        /// Even-odd ray test summed over all contours: a point inside an outer ring and also inside
        /// a hole toggles twice and counts as outside.
        /// </summary>
        private static bool Inside(double x, double y, List<List<V2>> polys)
        {
            bool inside = false;
            foreach (var poly in polys)
            {
                int j = poly.Count - 1;
                for (int i = 0; i < poly.Count; j = i++)
                {
                    var pi = poly[i]; var pj = poly[j];
                    // Counts crossings of a horizontal ray going right from (x, y); the half-open
                    // Y comparison keeps a vertex lying exactly on the ray from being counted
                    // twice.
                    if ((pi.Y > y) != (pj.Y > y) &&
                        x < (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                        inside = !inside;
                }
            }
            return inside;
        }

        // Oriente chaque contour selon la parité de son imbrication :
        // extérieurs en sens direct, trous en sens indirect.
        private static List<List<V2>> Orient(List<List<V2>> polys)
        {
            // Returns new lists only for reversed contours; contours already in the right
            // direction are added as the same instances.
            var res = new List<List<V2>>();
            for (int i = 0; i < polys.Count; i++)
            {
                var p = polys[i];
                // Nesting depth is found by testing the first vertex of this contour against each
                // other contour alone, so the test assumes contours do not cross one another.
                int parents = 0;
                for (int j = 0; j < polys.Count; j++)
                    if (j != i && Inside(p[0].X, p[0].Y, new List<List<V2>> { polys[j] }))
                        parents++;
                // Reverses when a positive-area ring is nested an odd number of times (a hole) or
                // a non-positive ring an even number of times (an outer), making outers
                // counter-clockwise and holes clockwise.
                if ((Area(p) > 0) == (parents % 2 == 1)) { p = new List<V2>(p); p.Reverse(); }
                res.Add(p);
            }
            return res;
        }

        // Rééchantillonne un anneau à pas constant (au moins 8 points).
        // Retourne les points et le périmètre.
        private static List<V2> Resample(List<V2> poly, double step, out double total)
        {
            // Appends the first point so the last segment closes the ring; seg then holds one
            // length per original edge.
            var ring = new List<V2>(poly) { poly[0] };
            var seg = new double[ring.Count - 1];
            total = 0;
            for (int i = 0; i < seg.Length; i++) { seg[i] = Hyp(ring[i + 1].X - ring[i].X, ring[i + 1].Y - ring[i].Y); total += seg[i]; }
            // The point count is the perimeter divided by the requested step, at least 8: a 100 mm
            // ring at step 1 gives 100 points 1 mm apart, while a 3 mm ring gives 8 points 0.375
            // mm apart.
            int nstep = Math.Max(8, (int)Math.Round(total / step));
            double s = total / nstep, cum = 0; int k = 0;
            var res = new List<V2>(nstep);
            for (int m = 0; m < nstep; m++)
            {
                double d = m * s;
                // Advances through the edges until distance d falls inside edge k; the bound keeps
                // k on the last edge even when rounding pushes d slightly past the total.
                while (k < seg.Length - 1 && cum + seg[k] < d) { cum += seg[k]; k++; }
                // A zero-length edge yields its start point instead of a division by zero.
                double t = seg[k] != 0 ? (d - cum) / seg[k] : 0;
                var p0 = ring[k]; var p1 = ring[k + 1];
                res.Add(new V2(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t));
            }
            return res;
        }

        /// <summary>
        /// Planar distance helper shared by the resampling, wall normals, travel test and clipping.
        /// </summary>
        private static double Hyp(double x, double y) { return Math.Sqrt(x * x + y * y); }
        /// <summary>
        /// Length of a polyline measured in XY only, so weave height offsets stored in Z do not
        /// lengthen it; BuildLayer uses it to drop short fill runs.
        /// </summary>
        private static double Plen(List<V3> r) { double a = 0; for (int i = 0; i + 1 < r.Count; i++) a += Hyp(r[i + 1].X - r[i].X, r[i + 1].Y - r[i].Y); return a; }
        /// <summary>
        /// Interpolates all three components, so clipped fill points keep the height offset of the
        /// weave pattern at the cut.
        /// </summary>
        private static V3 Lerp(V3 p, V3 q, double t) { return new V3(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t, p.Z + (q.Z - p.Z) * t); }

        // Index des arêtes par bandes de y : un segment n'est testé que
        // contre les arêtes dont la tranche de y le chevauche, au lieu de
        // l'intégralité du contour.
        private sealed class EdgeIndex
        {
            /// <summary>
            /// Lowest Y of all vertices and the number of bands per unit of Y, which map a height
            /// to a band index.
            /// </summary>
            private readonly double y0, inv;
            public readonly List<double[]>[] Bands;   // {x1, y1, x2, y2, bandeMin}
            /// <summary>
            /// Builds one edge per vertex, from its predecessor to itself, so every ring is closed
            /// implicitly just as in Area.
            /// </summary>
            public EdgeIndex(List<List<V2>> polys)
            {
                var edges = new List<double[]>();
                double ymin = double.MaxValue, ymax = double.MinValue;
                foreach (var poly in polys)
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var p0 = poly[(i - 1 + poly.Count) % poly.Count]; var p1 = poly[i];
                        edges.Add(new[] { p0.X, p0.Y, p1.X, p1.Y, 0.0 });
                        ymin = Math.Min(ymin, p1.Y); ymax = Math.Max(ymax, p1.Y);
                    }
                // About the square root of the edge count, clamped to 1..256: 100 edges give 10
                // bands, which over a Y range of 0..50 are 5 units tall.
                int n = Math.Max(1, Math.Min(256, (int)Math.Sqrt(edges.Count)));
                // The 1e-9 floor keeps inv finite when every vertex has the same Y.
                y0 = ymin; inv = n / Math.Max(ymax - ymin, 1e-9);
                Bands = new List<double[]>[n];
                for (int b = 0; b < n; b++) Bands[b] = new List<double[]>();
                foreach (var e in edges)
                {
                    // Stores the edge in every band its Y range covers, and records its first band
                    // in e[4]; with 5-unit bands an edge from y 12 to 27 lands in bands 2 to 5.
                    int b0 = Band(Math.Min(e[1], e[3])), b1 = Band(Math.Max(e[1], e[3]));
                    e[4] = b0;
                    for (int b = b0; b <= b1; b++) Bands[b].Add(e);
                }
            }
            /// <summary>
            /// Clamps to the valid range, so heights below or above the contour map to the first or
            /// last band rather than failing.
            /// </summary>
            public int Band(double y) { return Math.Max(0, Math.Min(Bands.Length - 1, (int)((y - y0) * inv))); }
        }

        // Découpe une polyligne par la silhouette : paramètres t des
        // croisements avec les arêtes, tri, puis test du milieu de chaque
        // intervalle. Le test n'est refait que si le segment croise un bord,
        // touche un sommet ou longe une arête ; sinon l'état du segment
        // précédent est repris.
        private static List<List<V3>> Clip(List<V3> line, List<List<V2>> polys, EdgeIndex edges)
        {
            // Finished inside pieces; cur is the piece under construction and can stay open across
            // several input segments while the line remains inside.
            var runs = new List<List<V3>>();
            var cur = new List<V3>();
            var ts = new List<double>();
            // tested tells whether inside holds a real result yet; until the first midpoint test
            // it is forced.
            bool tested = false, inside = false;
            for (int s = 0; s + 1 < line.Count; s++)
            {
                var a = line[s]; var b = line[s + 1];
                double px = a.X, py = a.Y, dx = b.X - a.X, dy = b.Y - a.Y;
                double xmin = Math.Min(a.X, b.X), xmax = Math.Max(a.X, b.X);
                double ymin = Math.Min(a.Y, b.Y), ymax = Math.Max(a.Y, b.Y);
                // Parameters 0 and 1 bound the segment itself; crossings found below are inserted
                // between them and the list is then sorted.
                ts.Clear(); ts.Add(0); ts.Add(1);
                bool vertex = false;
                // Only the bands spanned by this segment are scanned, instead of every edge of the
                // layer.
                int b0 = edges.Band(ymin), b1 = edges.Band(ymax);
                for (int bb = b0; bb <= b1; bb++)
                    foreach (var e in edges.Bands[bb])
                    {
                        // An edge stored in several bands is handled only in the first band shared
                        // with this segment, so each crossing is added once.
                        if (Math.Max(e[4], b0) != bb) continue;   // l'arête appartient à cette bande : une seule fois
                        if (Math.Max(e[0], e[2]) < xmin || Math.Min(e[0], e[2]) > xmax ||
                            Math.Max(e[1], e[3]) < ymin || Math.Min(e[1], e[3]) > ymax) continue;
                        double ex = e[2] - e[0], ey = e[3] - e[1];
                        double den = dx * ey - dy * ex;
                        // Parallel or collinear edges give no single crossing but might touch the
                        // segment, so the inside state is re-tested rather than reused.
                        if (Math.Abs(den) < 1e-12) { vertex = true; continue; }   // parallèle (colinéaire inclus)
                        double rx = e[0] - px, ry = e[1] - py;
                        // ta is the position along the fill segment and tb along the contour edge;
                        // only tb in [0, 1] is a real crossing of that edge.
                        double ta = (rx * ey - ry * ex) / den, tb = (rx * dy - ry * dx) / den;
                        if (tb < 0 || tb > 1) continue;
                        if (ta > 0 && ta < 1) ts.Add(ta);
                        // A crossing at either end of the segment adds no interval but can change
                        // the side, so it also forces a fresh test.
                        if ((ta > -1e-9 && ta < 1e-9) || (ta > 1 - 1e-9 && ta < 1 + 1e-9)) vertex = true;
                    }
                ts.Sort();
                // Without crossings or touches the whole segment is on the same side as the
                // previous interval, so the earlier Inside result is reused and the costly
                // even-odd test is skipped.
                bool need = vertex || ts.Count > 2 || !tested;
                for (int i = 0; i + 1 < ts.Count; i++)
                {
                    double t0 = ts[i], t1 = ts[i + 1];
                    // Skips intervals of near-zero length, such as two edges met at a shared
                    // vertex.
                    if (t1 - t0 < 1e-9) continue;
                    double tm = 0.5 * (t0 + t1);
                    if (need) { inside = Inside(px + dx * tm, py + dy * tm, polys); tested = true; }
                    if (inside)
                    {
                        // Starting a piece records the interval's start point; continuing a piece
                        // adds only the end point, so consecutive inside intervals form one
                        // polyline.
                        if (cur.Count == 0) cur.Add(Lerp(a, b, t0));
                        cur.Add(Lerp(a, b, t1));
                    }
                    else if (cur.Count > 0)
                    {
                        // A piece that ends with a single point is discarded.
                        if (cur.Count > 1) runs.Add(cur);
                        cur = new List<V3>();
                    }
                }
            }
            // Flushes a piece still open when the line ends inside the contour.
            if (cur.Count > 1) runs.Add(cur);
            return runs;
        }

        // Enchaîne les runs au plus proche voisin depuis (sx, sy), en
        // retournant un run quand sa fin est l'extrémité la plus proche.
        private static List<List<V3>> Order(List<List<V3>> runs, double sx, double sy)
        {
            // Greedy order with quadratic cost in the number of runs; the input list is copied and
            // left unchanged.
            var res = new List<List<V3>>();
            var left = new List<List<V3>>(runs);
            double cx = sx, cy = sy;
            while (left.Count > 0)
            {
                // NaN marks that no candidate has been seen yet, so the first end checked is
                // always taken.
                double best = double.NaN; int bi = 0; bool rev = false;
                for (int i = 0; i < left.Count; i++)
                {
                    var r = left[i];
                    for (int end = 0; end < 2; end++)
                    {
                        var p = end == 0 ? r[0] : r[r.Count - 1];
                        double dd = (p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy);
                        // Compares squared distances to both ends of every remaining run; ties
                        // keep the first run found and its start end.
                        if (double.IsNaN(best) || dd < best) { best = dd; bi = i; rev = end == 1; }
                    }
                }
                var nxt = left[bi]; left.RemoveAt(bi);
                // A run reached by its last point is reversed on a copy, so printing continues
                // from the end closest to the current position.
                if (rev) { nxt = new List<V3>(nxt); nxt.Reverse(); }
                res.Add(nxt);
                // The next search starts where the chosen run finishes.
                cx = nxt[nxt.Count - 1].X; cy = nxt[nxt.Count - 1].Y;
            }
            return res;
        }

        // Relie les segments de l'iso-contour en polylignes : extrémités
        // indexées à 1e-5 près, déroulement dans les deux sens depuis
        // chaque segment non encore utilisé.
        private static List<List<V3>> Chain(List<V3[]> segs)
        {
            // Endpoints are matched after rounding to 5 decimals, so marching-square points
            // computed twice from neighbouring cells meet.
            Func<V3, (double, double)> key = p => (Math.Round(p.X, 5), Math.Round(p.Y, 5));
            var byPt = new Dictionary<(double, double), List<int>>();
            for (int i = 0; i < segs.Count; i++)
                foreach (var p in segs[i])
                {
                    List<int> l;
                    // Maps each rounded endpoint to every segment that touches it.
                    if (!byPt.TryGetValue(key(p), out l)) byPt[key(p)] = l = new List<int>();
                    l.Add(i);
                }
            var used = new bool[segs.Count];
            var rings = new List<List<V3>>();
            for (int s = 0; s < segs.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var path = new List<V3>(segs[s]);
                var head = new List<V3>();
                for (int dir = 0; dir < 2; dir++)
                    for (;;)
                    {
                        // The first pass extends the chain from its last point; the second extends
                        // it backwards from its first point, collecting those points in head.
                        V3 p = dir == 0 ? path[path.Count - 1]
                                        : (head.Count > 0 ? head[head.Count - 1] : path[0]);
                        var k = key(p);
                        int next = -1;
                        // Every chain point comes from some segment, so its key is always in the
                        // map; the loop takes the first unused segment touching it.
                        foreach (var i in byPt[k])
                            if (!used[i]) { next = i; break; }
                        if (next < 0) break;
                        used[next] = true;
                        // Continues to the other endpoint of the matched segment, whichever way
                        // round that segment was stored.
                        V3 q = key(segs[next][0]).Equals(k) ? segs[next][1] : segs[next][0];
                        if (dir == 0) path.Add(q); else head.Add(q);
                    }
                // Backward points were gathered outward from the start, so they are reversed
                // before being put in front of the path; closed loops come back to their start and
                // leave head empty.
                if (head.Count > 0) { head.Reverse(); head.AddRange(path); path = head; }
                rings.Add(path);
            }
            return rings;
        }

        // ---- Bruit de valeur 2D lissé, périodique en u (période wrap) ----

        private static double Hash(long i, long j, int seed)
        {
            // Sine-based hash of the lattice cell; the fractional part is mapped to [-1, 1).
            double v = Math.Sin(i * 127.1 + j * 311.7 + seed * 74.7) * 43758.5453;
            return (v - Math.Floor(v)) * 2 - 1;
        }

        private static double Noise2(double u, double v, int seed, long wrap)
        {
            // Lattice cell and position within it, with Floor so negative coordinates fall in the
            // right cell.
            long iu = (long)Math.Floor(u), iv = (long)Math.Floor(v);
            double fu = u - iu, fv = v - iv;
            // Smoothstep easing of the weights, which gives the noise a continuous first
            // derivative across cell borders.
            fu = fu * fu * (3 - 2 * fu);
            fv = fv * fv * (3 - 2 * fv);
            // Only the u index wraps, so the noise repeats every wrap units in u; WallOffset
            // passes 2*cycles while 2u runs from 0 to 2*cycles, so a loop ends where it began.
            long i0 = (iu % wrap + wrap) % wrap, i1 = ((iu + 1) % wrap + wrap) % wrap;
            double a = Hash(i0, iv, seed) * (1 - fu) + Hash(i1, iv, seed) * fu;
            double b = Hash(i0, iv + 1, seed) * (1 - fu) + Hash(i1, iv + 1, seed) * fu;
            return a * (1 - fv) + b * fv;
        }

        // ---- TPMS évaluées sur le plan de la couche (Z = hauteur de la
        //      couche) ; iso-contour 0 par marching squares.
        private static double TpmsValue(string n, double X, double Y, double Z)
        {
            // Arguments are already scaled by 2π over the cell size, so each surface repeats once
            // per cell.
            double sX = Math.Sin(X), cX = Math.Cos(X);
            double sY = Math.Sin(Y), cY = Math.Cos(Y);
            double sZ = Math.Sin(Z), cZ = Math.Cos(Z);
            // The three level-set formulas are the gyroid, the Schwarz primitive, and the diamond
            // surface that every other name falls through to.
            if (n == "gyroid") return sX * cY + sY * cZ + sZ * cX;
            if (n == "schwarz") return cX + cY + cZ;
            return sX * sY * sZ + sX * cY * cZ + cX * sY * cZ + cX * cY * sZ;
        }

        private static List<List<V3>> Tpms(string n, double cx, double cy, double R, double z, double cell)
        {
            // k turns millimetres into phase, so one surface period equals one cell.
            double k = PI2 / cell;
            // Grid spacing is a tenth of a cell, and n2 cells cover the square from center minus R
            // to center plus R.
            double h = cell / 10;
            int n2 = (int)(2 * R / h) + 1;
            double gx = cx - R, gy = cy - R;
            var f = new double[n2 + 1, n2 + 1];
            for (int a = 0; a <= n2; a++)
                for (int b = 0; b <= n2; b++)
                    f[a, b] = TpmsValue(n, (gx + a * h) * k, (gy + b * h) * k, z * k);
            var segs = new List<V3[]>();
            var pts = new List<V3>(4);
            for (int a = 0; a < n2; a++)
                for (int b = 0; b < n2; b++)
                {
                    pts.Clear();
                    for (int e = 0; e < 4; e++)
                    {
                        // The four cell edges in order: bottom (a,b)-(a+1,b), right
                        // (a+1,b)-(a+1,b+1), top (a,b+1)-(a+1,b+1), left (a,b)-(a,b+1).
                        int i1 = e == 1 ? a + 1 : a, j1 = e == 2 ? b + 1 : b;
                        int i2 = e == 3 ? a : a + 1, j2 = e == 0 ? b : b + 1;
                        double v1 = f[i1, j1], v2 = f[i2, j2];
                        if ((v1 > 0) != (v2 > 0))
                        {
                            // Linear interpolation of the zero crossing between two samples of
                            // opposite sign: values 0.2 and -0.6 put it a quarter of the way along
                            // the edge.
                            double tt = v1 / (v1 - v2);
                            // Z is 0 because, in fill lines, Z carries a height offset above the
                            // layer and these contours have none.
                            pts.Add(new V3(gx + (i1 + (i2 - i1) * tt) * h, gy + (j1 + (j2 - j1) * tt) * h, 0));
                        }
                    }
                    // Two crossings form one segment; four crossings (a saddle) are paired in edge
                    // order, bottom with right and top with left.
                    if (pts.Count == 2) segs.Add(new[] { pts[0], pts[1] });
                    else if (pts.Count == 4) { segs.Add(new[] { pts[0], pts[1] }); segs.Add(new[] { pts[2], pts[3] }); }
                }
            return Chain(segs);
        }

        // ---- Motifs des murs : offset perpendiculaire le long d'un anneau
        //      rééchantillonné (pas entre 0.25 et 1 mm) ; les motifs se
        //      composent par addition.
        private static double WallOffset(List<string> names, double u, int cycles, double z,
                                         int li, int k, int nstr, Params P)
        {
            // Every pattern adds up to Amp, so combined patterns can reach a multiple of it; the
            // result is a signed offset along the ring normal.
            double A = P.Amp;
            double off = 0;
            // Position within the current pattern period, from 0 to 1; u itself runs from 0 to
            // cycles around the ring.
            double m = u % 1;
            foreach (var name in names)
            {
                // Triangle wave: -A at m = 0, 0 at m = 0.25, +A at m = 0.5; saw ramps from -A to
                // +A over each period.
                if (name == "zigzag") off += A * (1 - 4 * Math.Abs(m - 0.5));
                else if (name == "sine") off += A * Math.Sin(PI2 * u);
                else if (name == "saw") off += A * (2 * m - 1);
                else if (name == "square") off += A * Math.Tanh(4 * Math.Sin(PI2 * u));
                else if (name == "wave") off += A * Math.Sin(PI2 * (u + z / P.Rise));
                else if (name == "oscillate") off += A * Math.Sin(PI2 * z / P.Rise);
                else if (name == "weave") off += A * Math.Sin(PI2 * u) * (li / P.Rows % 2 == 0 ? 1 : -1);
                else if (name == "braid") off += A * Math.Sin(PI2 * (u + (double)k / nstr + z / P.Rise));
                else if (name == "random") off += A * Noise2(2 * u, 2 * z / P.Rise, P.Seed, 2 * cycles);
            }
            return off;
        }

        private static List<List<V3>> WallLoops(List<V2> poly, List<string> names, double z, int li, Params P)
        {
            // In the loops returned here, the Z component of each point carries the bead width,
            // not a height; BuildLayer reads it as W.
            double lw = P.LineW;
            if (names.Count == 0)
            {
                // No wall pattern: the contour is returned as is, closed by repeating its first
                // point, at constant width.
                var pl = poly.Select(p => new V3(p.X, p.Y, lw)).ToList();
                pl.Add(new V3(poly[0].X, poly[0].Y, lw));
                return new List<List<V3>> { pl };
            }
            // The resampling step is a twelfth of the period, clamped to 0.25..1 mm: period 6
            // gives a 0.5 mm step.
            double perimeter; var pts = Resample(poly, Math.Max(0.25, Math.Min(1, P.Period / 12)), out perimeter);
            int nstep = pts.Count;
            // The pattern count is rounded to a whole number so the pattern closes on itself: a
            // 100 mm perimeter at period 12 gives 8 cycles, each 12.5 mm long.
            int cycles = Math.Max(1, (int)Math.Round(perimeter / P.Period));
            // Only braid produces several strands; every other wall is a single loop.
            int nstr = names.Contains("braid") ? Math.Max(1, P.Strands) : 1;
            // amp stands in for Amp when Amp is zero, so the width formula below never divides by
            // zero.
            double amp = P.Amp != 0 ? P.Amp : 1;
            var loops = new List<List<V3>>();
            for (int k = 0; k < nstr; k++)
            {
                var line = new List<V3>(nstep + 1);
                for (int s = 0; s < nstep; s++)
                {
                    // The tangent is the chord between the two neighbouring points, a central
                    // difference that wraps around the ring.
                    var p0 = pts[(s - 1 + nstep) % nstep]; var p1 = pts[(s + 1) % nstep];
                    double seg = Hyp(p1.X - p0.X, p1.Y - p0.Y); if (seg == 0) seg = 1;
                    // Right-hand normal: it points outward on counter-clockwise outer rings and
                    // into the hole on clockwise holes, so a positive offset moves away from the
                    // material in both cases.
                    double ux = (p1.Y - p0.Y) / seg, uy = -(p1.X - p0.X) / seg;
                    double off = WallOffset(names, (double)cycles * s / nstep, cycles, z, li, k, nstr, P);
                    line.Add(new V3(pts[s].X + ux * off, pts[s].Y + uy * off,
                                    lw * Math.Max(0.4, 1 + P.Wvar * off / amp)));
                }
                // The loop is closed by repeating its first point; that point is the same object
                // in both places.
                line.Add(line[0]);
                loops.Add(line);
            }
            return loops;
        }

        // ---- Lignes de remplissage, complètes, dans la bbox de la couche,
        //      découpées ensuite par Clip. L'angle change de signe d'une
        //      couche à l'autre et tourne de Rot degrés par couche.

        private static double ZField(double x, double y, int li, Params P)
        {
            // Zero amplitude disables the field without reading Zlen, which Build checks only when
            // Zamp is non-zero.
            if (P.Zamp == 0) return 0;
            double k = PI2 / P.Zlen;
            // Egg-crate height field that ramps in over the first ten layers: at layer 5 it has
            // half its amplitude.
            return P.Zamp * Math.Min(1, li / 10.0) * Math.Sin(k * x) * Math.Cos(k * y);
        }

        private static List<List<V3>> FillLines(List<string> names, List<List<V2>> polys, double z,
                                                int li, Params P)
        {
            double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue;
            foreach (var poly in polys)
                foreach (var p in poly)
                {
                    xmin = Math.Min(xmin, p.X); xmax = Math.Max(xmax, p.X);
                    ymin = Math.Min(ymin, p.Y); ymax = Math.Max(ymax, p.Y);
                }
            double bx = (xmin + xmax) / 2, by = (ymin + ymax) / 2;
            double h = P.Spacing, cell = P.Cell;
            // Half the side of a square around the bbox center that contains the bbox at any
            // rotation, padded by one spacing and rounded up to a multiple of it: a 30 x 40 bbox
            // with spacing 2 gives 28.
            double half = h * Math.Ceiling((0.5 * Hyp(xmax - xmin, ymax - ymin) + h) / h);
            double rot = li * P.Rot * Math.PI / 180;
            // The fill angle changes sign on odd layers and gains Rot degrees more on every layer.
            double ang = P.Angle * (li % 2 == 0 ? 1 : -1) * Math.PI / 180 + rot;
            var res = new List<List<V3>>();
            foreach (var nm in names)
            {
                if (nm == "diagonal" || nm == "crosshatch" || nm == "weave" || nm == "random")
                {
                    // Diagonal and random lay one family of lines; crosshatch and weave add a
                    // second family at right angles.
                    var angs = (nm == "diagonal" || nm == "random") ? new[] { ang } : new[] { ang, ang + Math.PI / 2 };
                    // Each line spans 2*half and is sampled every quarter spacing, fine enough for
                    // the random wobble and the weave height profile; nl lines are spaced h across
                    // the square.
                    int nsub = (int)Math.Round(8 * half / h);
                    int nl = (int)Math.Round(2 * half / h) + 1;
                    for (int dir = 0; dir < angs.Length; dir++)
                    {
                        double ca = Math.Cos(angs[dir]), sa = Math.Sin(angs[dir]);
                        for (int j = 0; j < nl; j++)
                        {
                            double th = -half + j * h;
                            // Foot of line j, offset th along the normal of the line direction
                            // from the bbox center.
                            double px = bx - sa * th, py = by + ca * th;
                            var line = new List<V3>(nsub + 1);
                            for (int jj = 0; jj <= nsub; jj++)
                            {
                                double t = -half + 2 * half * jj / nsub;
                                double dr = 0, dz = 0;
                                if (nm == "random")
                                    dr = 0.45 * h * Noise2(t / h, z / P.Rise + j * 7.31, P.Seed, 1000000);
                                else if (nm == "weave")
                                {
                                    // Height profile with a period of two spacings along the line,
                                    // flipped by half a period on alternate lines.
                                    double s = Math.Cos(Math.PI * (t + half) / h + j * Math.PI);
                                    // The two directions use complementary heights, so where lines
                                    // cross one is raised by up to CrossH while the other is low,
                                    // giving the over-under weave.
                                    dz = P.CrossH * (dir == 0 ? 0.5 + 0.5 * s : 0.5 - 0.5 * s);
                                }
                                line.Add(new V3(px + ca * t - sa * dr, py + sa * t + ca * dr, dz));
                            }
                            res.Add(line);
                        }
                    }
                }
                else if (nm == "spiral")
                {
                    // Archimedean spiral r = b * t with b = spacing / 2π, so successive turns are
                    // exactly one spacing apart.
                    double b = h / PI2, t = 0;
                    var line = new List<V3>();
                    while (b * t <= half)
                    {
                        double r = b * t;
                        line.Add(new V3(bx + r * Math.Cos(t + rot), by + r * Math.Sin(t + rot), 0));
                        // The angle step is at most 0.5 rad and about 1 / r further out, which
                        // keeps points roughly 1 mm apart along the arc.
                        t += Math.Min(0.5, 1.0 / Math.Max(r, 0.5));
                    }
                    res.Add(line);
                }
                else if (nm == "radial")
                {
                    // Spoke count spaces the outer spoke ends about one cell apart, with at least
                    // six spokes.
                    int n = Math.Max(6, (int)(PI2 * half / cell));
                    for (int k = 0; k < n; k++)
                    {
                        // Odd layers shift the spokes by half a spacing so they do not stack
                        // directly over the spokes below.
                        double a = PI2 * (k + 0.5 * (li % 2)) / n + rot;
                        res.Add(new List<V3> { new V3(bx, by, 0),
                                               new V3(bx + half * Math.Cos(a), by + half * Math.Sin(a), 0) });
                    }
                }
                else if (nm == "phyllo")
                {
                    double step = h * 0.6;
                    // Seed i sits at radius step * sqrt(i), so this count puts the last seed near
                    // radius half.
                    int nmax = (int)Math.Pow(half / step, 2) + 1;
                    // 21 and 34 are consecutive Fibonacci numbers; taking every nrun-th seed links
                    // neighbouring seeds along one of the pattern's spiral arm families, and the
                    // family swaps each layer.
                    int nrun = li % 2 == 0 ? 21 : 34;
                    for (int jj = 0; jj < nrun; jj++)
                    {
                        var line = new List<V3>();
                        for (int i = jj; i < nmax; i += nrun)
                            line.Add(new V3(bx + step * Math.Sqrt(i) * Math.Cos(i * GOLDEN + rot),
                                            by + step * Math.Sqrt(i) * Math.Sin(i * GOLDEN + rot), 0));
                        res.Add(line);
                    }
                }
                else if (nm == "cellular")
                {
                    // Rows are the height of a hexagon with side w, so a zigzag made of half
                    // hexagons fills each row.
                    double w = cell, rh = w * Math.Sqrt(3) / 2;
                    int nrow = (int)(2 * half / rh) + 2;
                    for (int jj = 0; jj < nrow; jj++)
                    {
                        double yy = by - half + jj * rh;
                        // Alternate rows mirror the zigzag: each row's flat runs at its top fall
                        // exactly on the next row's flat runs at its base, so together the rows
                        // close into hexagons of side w.
                        double t1 = jj % 2 == 0 ? 0 : rh, t2 = jj % 2 == 0 ? rh : 0;
                        var line = new List<V3>();
                        // Each step lays one 3w-long zigzag period, starting 3w outside the square
                        // so clipping leaves no gap at the sides.
                        for (double xx = bx - half - 3 * w; xx <= bx + half + 3 * w; xx += 3 * w)
                        {
                            line.Add(new V3(xx, yy + t1, 0)); line.Add(new V3(xx + 0.5 * w, yy + t2, 0));
                            line.Add(new V3(xx + 1.5 * w, yy + t2, 0)); line.Add(new V3(xx + 2 * w, yy + t1, 0));
                        }
                        res.Add(line);
                    }
                }
                else if (nm == "gyroid" || nm == "schwarz" || nm == "diamond")
                {
                    res.AddRange(Tpms(nm, bx, by, half, z, cell));
                }
                else if (nm == "flow")
                {
                    Func<double, double, V2> vel = (x, y) =>
                    {
                        // The direction angle spans -π to π from smooth noise over cell-sized
                        // features; the z / Rise term makes the field drift with height.
                        double a = Math.PI * Noise2(x / cell, y / cell + z / P.Rise, P.Seed, 1000000);
                        return new V2(Math.Cos(a), Math.Sin(a));
                    };
                    double step = 0.5, dens = 2 * h;
                    // Streamlines start on a grid spaced two fill spacings apart, and each may
                    // take up to half / 0.5 steps.
                    int nxy = (int)(2 * half / dens) + 1;
                    int maxt = (int)(half / step);
                    for (int i = 0; i < nxy; i++)
                        for (int j = 0; j < nxy; j++)
                        {
                            double px = bx - half + i * dens, py = by - half + j * dens;
                            var line = new List<V3> { new V3(px, py, 0) };
                            for (int t = 0; t < maxt; t++)
                            {
                                var v1 = vel(px, py);
                                // Classic fourth-order Runge-Kutta step of 0.5 mm through the unit
                                // velocity field.
                                var v2 = vel(px + 0.5 * step * v1.X, py + 0.5 * step * v1.Y);
                                var v3 = vel(px + 0.5 * step * v2.X, py + 0.5 * step * v2.Y);
                                var v4 = vel(px + step * v3.X, py + step * v3.Y);
                                px += step / 6 * (v1.X + 2 * v2.X + 2 * v3.X + v4.X);
                                py += step / 6 * (v1.Y + 2 * v2.Y + 2 * v3.Y + v4.Y);
                                // A streamline stops as soon as it leaves the padded square; the
                                // point outside is not kept.
                                if (Math.Abs(px - bx) > half || Math.Abs(py - by) > half) break;
                                line.Add(new V3(px, py, 0));
                            }
                            res.Add(line);
                        }
                }
            }
            return res;
        }

        // ---- Bascule d'outil ----

        private static int ToolFor(string mode, string kind, int strand, int li, Params P)
        {
            // Split prints walls with tool 0 and fill with tool 1; bands swaps tools every Rows
            // layers; strands alternates braid strands between tools with fill on tool 1; single
            // uses tool 0 everywhere. Every mode returns 0 or 1.
            if (mode == "split") return kind == "wall" ? 0 : 1;
            if (mode == "bands") return (li / P.Rows) % 2;
            if (mode == "strands") return kind == "wall" ? strand % 2 : 1;
            return 0;   // single
        }

        public static List<ToolPath> Build(List<Layer> layers, Params P)
        {
            if (Array.IndexOf(ToolModes, P.Tools) < 0)
                throw new ArgumentException("tools inconnu '" + P.Tools + "' (choix : " + string.Join(", ", ToolModes) + ")");
            // Rows is a divisor in the layer banding, Rise in the wall phase terms, and Spacing a
            // step size in the fill loops, which is why these bounds are checked before any
            // geometry is made.
            if (P.Rows < 1) throw new ArgumentException("rows doit être >= 1");
            if (!(P.LayerH > 0) || !(P.LineW > 0)) throw new ArgumentException("layer_h et line_w doivent être > 0");
            if (!(P.Period > 0) || P.Rise == 0 || double.IsNaN(P.Rise) || P.Strands < 1)
                throw new ArgumentException("period > 0, rise non nul, strands >= 1");
            if (!(P.Spacing >= 0.5 * P.LineW) || !(P.Cell >= 1))
                throw new ArgumentException("spacing doit être >= line_w / 2 et cell >= 1 mm");
            if (P.Zamp != 0 && !(Math.Abs(P.Zlen) > 0)) throw new ArgumentException("zlen non nul quand zamp != 0");
            // Parse throws on unknown pattern names before any layer work starts.
            var walls = Parse(P.Wall, Walls); var fills = Parse(P.Fill, Fills);
            // Couches indépendantes les unes des autres : calculées en
            // parallèle, puis concaténées en commençant chaque couche par
            // l'outil déjà en place.
            var perLayer = new List<ToolPath>[layers.Count];
            // BuildLayer writes only its own slot and reads the shared inputs without changing
            // them, so the layers can run concurrently and still keep their order in the array.
            System.Threading.Tasks.Parallel.For(0, layers.Count, li =>
                perLayer[li] = BuildLayer(layers[li], li, walls, fills, P));
            var paths = new List<ToolPath>();
            int curTool = 0;
            foreach (var lp in perLayer)
            {
                // Layers with no usable contours produce no paths and are skipped.
                if (lp == null || lp.Count == 0) continue;
                int cur = curTool;   // capture stable pour le tri
                // OrderBy is stable: paths on the current tool go first in their original order.
                // With tool 1 active, a layer of [wall 0, wall 0, fill 1] becomes [fill 1, wall 0,
                // wall 0], saving one tool change.
                paths.AddRange(lp.OrderBy(p => p.Tool != cur));
                // The tool of the last path becomes the tool the next layer starts with.
                curTool = paths[paths.Count - 1].Tool;
            }
            return paths;
        }

        private static List<ToolPath> BuildLayer(Layer L, int li, List<List<string>> walls,
                                                 List<List<string>> fills, Params P)
        {
            double h = P.LayerH, lw = P.LineW;
            double z = L.Z;
            var paths = new List<ToolPath>();
            // Contours with fewer than three points or almost no area are discarded before
            // orientation and clipping.
            var polys = L.Polys.Where(p => p.Count >= 3 && Math.Abs(Area(p)) > 1e-6).ToList();
            if (polys.Count == 0) return paths;
            polys = Orient(polys);
            // Pattern groups repeat with the layer index: with "sine/saw", even layers use sine
            // and odd layers saw.
            var names = walls[li % walls.Count];
            var fnames = fills[li % fills.Count];
            // Vase mode applies only to single-contour layers after the first, and it also
            // suppresses fill on those layers.
            bool vaseHere = P.Vase && polys.Count == 1 && li > 0;

            foreach (var poly in polys)
            {
                var loops = WallLoops(poly, names, z, li, P);
                for (int st = 0; st < loops.Count; st++)
                {
                    var pts = loops[st];
                    double den = pts.Count - 1;
                    var arr = new List<P4>(pts.Count);
                    for (int i = 0; i < pts.Count; i++)
                    {
                        var p = pts[i];
                        // In vase mode the height climbs linearly from one layer below to the
                        // layer height along the loop, so consecutive layers join into a
                        // continuous spiral; the Z-field is added on top either way.
                        double zz = (vaseHere ? z - h + h * i / den : z) + ZField(p.X, p.Y, li, P);
                        // The bead width stored in the Z of the wall point becomes W.
                        arr.Add(new P4(p.X, p.Y, zz, p.Z));
                    }
                    paths.Add(new ToolPath(ToolFor(P.Tools, "wall", st, li, P), "wall", arr));
                }
            }

            if (fnames.Count > 0 && !vaseHere)
            {
                var edges = new EdgeIndex(polys);
                var runs = new List<List<V3>>();
                foreach (var line in FillLines(fnames, polys, z, li, P))
                    runs.AddRange(Clip(line, polys, edges).Where(r => Plen(r) >= 2 * lw));
                int t = ToolFor(P.Tools, "fill", 0, li, P);
                // Walls always add at least one path per contour and polys is non-empty here, so
                // the last wall point exists; fill ordering starts from it.
                var last = paths[paths.Count - 1].Pts[paths[paths.Count - 1].Pts.Count - 1];
                foreach (var pts in Order(runs, last.X, last.Y))
                    paths.Add(new ToolPath(t, "fill", pts.Select(q => new P4(q.X, q.Y, z + q.Z + ZField(q.X, q.Y, li, P), lw)).ToList()));
            }
            return paths;
        }

        // ---- G-code ----

        private static readonly string[] Fmt = { "F0", "F1", "F2", "F3", "F4", "F5" };
        /// <summary>
        /// Formats with d decimals (0 to 5) through the invariant culture.
        /// </summary>
        private static string F(double v, int d) { return v.ToString(Fmt[d], IC); }

        // Longueur de filament par outil : volume de chaque segment (largeur
        // moyenne × hauteur de couche × flow) rapporté à la section du
        // filament.
        public static SortedDictionary<int, double> FilamentUsed(List<ToolPath> paths, Params P)
        {
            // Filament cross-section area; dividing extruded volume by it gives filament length.
            // At 1.75 mm diameter it is about 2.405 mm².
            double filArea = Math.PI * Math.Pow(P.Filament / 2, 2);
            var used = new SortedDictionary<int, double>();
            foreach (var path in paths)
                for (int i = 0; i + 1 < path.Pts.Count; i++)
                {
                    var a = path.Pts[i]; var b = path.Pts[i + 1];
                    double seg = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
                    double u;
                    used.TryGetValue(path.Tool, out u);
                    // A 10 mm segment, 0.4 mm wide, at 0.2 mm layers and flow 1 uses 10 * 0.4 *
                    // 0.2 / 2.405, about 0.333 mm of filament.
                    used[path.Tool] = u + seg * 0.5 * (a.W + b.W) * P.LayerH * P.Flow / filArea;
                }
            return used;
        }

        public static string GCode(List<ToolPath> paths, Params P)
        {
            if (!(P.Filament > 0) || !(P.Flow > 0) || !(P.Speed > 0) || !(P.Kcurv >= 0) || !(P.Retract >= 0) || !(P.LayerH > 0))
                throw new ArgumentException("filament, flow, speed, layer_h > 0 ; kcurv, retract >= 0");
            double filArea = Math.PI * Math.Pow(P.Filament / 2, 2);
            double h = P.LayerH, retract = P.Retract;
            // The travel lift clears the normal nozzle clearance plus the highest Z-field and
            // weave offsets.
            double hop = 0.6 + Math.Abs(P.Zamp) + P.CrossH;
            var tools = paths.Select(p => p.Tool).Distinct().OrderBy(t => t).ToList();
            if (tools.Count == 0) tools.Add(0);
            // Indexed by tool number, which ToolFor keeps at 0 or 1.
            var temps = new[] { P.T0Temp, P.T1Temp };
            var sb = new StringBuilder();
            Action<string> cmd = line => sb.Append(line).Append('\n');

            cmd("; MorphoPath DNA " + P.Dna());
            // Millimetres, absolute positions and relative extrusion, so each E value below is the
            // amount for its own segment.
            cmd("G21"); cmd("G90"); cmd("M83");
            // Bed and nozzles are first set without waiting and only then waited on, so they heat
            // at the same time.
            cmd("M140 S" + (int)P.BedTemp);
            foreach (var t in tools) cmd("M104 T" + t + " S" + (int)temps[t]);
            cmd("M190 S" + (int)P.BedTemp);
            foreach (var t in tools) cmd("M109 T" + t + " S" + (int)temps[t]);
            cmd("G28");
            cmd("G92 E0");
            // Homing and resetting E come before selecting the lowest tool used, which is where
            // tracking of the current tool starts.
            cmd("T" + tools[0]);

            int curTool = tools[0];
            bool fan = false, retracted = false;
            bool hasEnd = false;
            // end is the last point printed; hasEnd false means no known position, which forces a
            // full lifted travel.
            P4 end = default(P4);

            foreach (var path in paths)
            {
                var pts = path.Pts;
                double sx = pts[0].X, sy = pts[0].Y, sz = pts[0].Z;

                if (path.Tool != curTool)
                {
                    // Retracts before switching tools unless already retracted; clearing hasEnd
                    // then makes the next move a lifted travel.
                    if (!retracted) cmd("G1 E-" + F(retract, 2) + " F2400");
                    cmd("T" + path.Tool);
                    curTool = path.Tool;
                    retracted = true;
                    hasEnd = false;
                }
                // A start more than two line widths from the previous end gets a retracted, lifted
                // travel; a closer one gets a direct move with no retraction.
                bool travel = !hasEnd || Hyp(sx - end.X, sy - end.Y) > 2 * P.LineW;
                if (travel)
                {
                    if (!retracted) { cmd("G1 E-" + F(retract, 2) + " F2400"); retracted = true; }
                    double hz = Math.Max(sz, hasEnd ? end.Z : sz) + hop;   // le trajet survole l'extrémité précédente de hop
                    // The nozzle first rises to hop above the higher of the two heights, then
                    // moves across, then descends to the path start.
                    cmd("G0 Z" + F(hz, 3) + " F9000");
                    cmd("G0 X" + F(sx, 3) + " Y" + F(sy, 3) + " F9000");
                    cmd("G0 Z" + F(sz, 3));
                }
                else
                    cmd("G0 X" + F(sx, 3) + " Y" + F(sy, 3) + " Z" + F(sz, 3) + " F9000");
                // Any pending retraction is undone just before extruding.
                if (retracted) { cmd("G1 E" + F(retract, 2) + " F2400"); retracted = false; }
                // The fan turns on once, at the first path starting above 1.5 layer heights, and
                // stays on.
                if (!fan && sz > 1.5 * h) { cmd("M106 S255"); fan = true; }
                double fSpeed = P.Speed * 60;
                // Speed is in mm/s and G-code feed in mm/min; paths starting on the first layer
                // run at half speed.
                if (sz <= 1.01 * h) fSpeed *= 0.5;

                // Ralentissement par courbure : l'avance est divisée par
                // 1 + kcurv × angle de virage / longueur du segment,
                // arrondie au multiple de 60 et au moins 300 mm/min.
                int lastF = -1;
                bool havePrev = false;
                double pdx = 0, pdy = 0, pdz = 0;
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var a = pts[i]; var b = pts[i + 1];
                    double seg = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
                    // Zero-length steps are skipped and leave the previous direction in place for
                    // the next turn angle.
                    if (seg < 1e-6) continue;
                    double ux = (b.X - a.X) / seg, uy = (b.Y - a.Y) / seg, uz = (b.Z - a.Z) / seg;
                    double turn = havePrev
                                  ? Math.Acos(Math.Max(-1, Math.Min(1, pdx * ux + pdy * uy + pdz * uz))) : 0;
                    pdx = ux; pdy = uy; pdz = uz; havePrev = true;
                    // At 40 mm/s (2400 mm/min) with kcurv 1, a 0.5 rad turn on a 1 mm segment
                    // gives 2400 / 1.5 = 1600, rounded to 1620; segments shorter than 0.2 mm count
                    // as 0.2 mm.
                    int f = Math.Max(300, (int)Math.Round(fSpeed / (1 + P.Kcurv * turn / Math.Max(seg, 0.2)) / 60.0) * 60);
                    // E propre au segment : largeur moyenne des deux extrémités.
                    double e = seg * 0.5 * (a.W + b.W) * h * P.Flow / filArea;
                    sb.Append("G1 X").Append(F(b.X, 3)).Append(" Y").Append(F(b.Y, 3)).Append(" Z").Append(F(b.Z, 3))
                      .Append(" E").Append(F(e, 5));
                    // The feed is written only when it changes; lastF resets for each path, so
                    // every path's first move states its feed.
                    if (f != lastF) sb.Append(" F").Append(f);
                    sb.Append('\n');
                    lastF = f;
                }
                end = pts[pts.Count - 1];
                hasEnd = true;
            }

            // Ending: a last retraction, heaters off, fan off, a 10 mm relative lift, back to
            // absolute mode, motors off.
            cmd("G1 E-" + F(retract, 2) + " F2400");
            foreach (var t in tools) cmd("M104 T" + t + " S0");
            cmd("M140 S0");
            cmd("M107");
            cmd("G91"); cmd("G0 Z10"); cmd("G90");
            cmd("M84");
            return sb.ToString();
        }

        // ---- STL du filament : un tube à sides faces par trajet ----

        private static double[][] Rings(List<P4> pts, int sides)
        {
            int n = pts.Count;
            var res = new double[n][];
            for (int i = 0; i < n; i++)
            {
                // Tangent from the neighbouring points, one-sided at the two ends of the path.
                var a = pts[Math.Max(i - 1, 0)]; var b = pts[Math.Min(i + 1, n - 1)];
                double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
                double h = Math.Sqrt(dx * dx + dy * dy + dz * dz); if (h == 0) h = 1;
                dx /= h; dy /= h; dz /= h;
                // Side vector: horizontal and perpendicular to the tangent; for a vertical tangent
                // it falls back to a vector built from the Y and Z components.
                double nx = dy, ny = -dx, nz = 0;
                if (Math.Abs(nx) + Math.Abs(ny) < 1e-6) { nx = 0; ny = dz; nz = -dy; }
                double np = Math.Sqrt(nx * nx + ny * ny + nz * nz); nx /= np; ny /= np; nz /= np;
                // Second frame vector: the cross product of the tangent and the side vector, so
                // the two span the plane across the path.
                double vx = dy * nz - dz * ny, vy = dz * nx - dx * nz, vz = dx * ny - dy * nx;
                // Tube radius is half the bead width at this point, so width changes in walls show
                // in the mesh.
                double rad = 0.5 * pts[i].W;
                // Flat X,Y,Z triples, one per ring vertex, read by Tri at offset 3 * index.
                var ring = new double[sides * 3];
                for (int k = 0; k < sides; k++)
                {
                    double c = Math.Cos(PI2 * k / sides), s = Math.Sin(PI2 * k / sides);
                    ring[3 * k] = pts[i].X + rad * (c * nx + s * vx);
                    ring[3 * k + 1] = pts[i].Y + rad * (c * ny + s * vy);
                    ring[3 * k + 2] = pts[i].Z + rad * (c * nz + s * vz);
                }
                res[i] = ring;
            }
            return res;
        }

        private static void Tri(BinaryWriter bw, double[] ra, int ia, double[] rb, int ib, double[] rc, int ic)
        {
            double ax = ra[3 * ia], ay = ra[3 * ia + 1], az = ra[3 * ia + 2];
            double bx = rb[3 * ib], by = rb[3 * ib + 1], bz = rb[3 * ib + 2];
            double cx = rc[3 * ic], cy = rc[3 * ic + 1], cz = rc[3 * ic + 2];
            double ux = bx - ax, uy = by - ay, uz = bz - az, vx = cx - ax, vy = cy - ay, vz = cz - az;
            // Facet normal is (b - a) x (c - a), normalized, so it follows the vertex winding; a
            // degenerate triangle gets a zero normal.
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double nn = Math.Sqrt(nx * nx + ny * ny + nz * nz); if (nn == 0) nn = 1;
            // Binary STL facet: normal and three vertices as 12 floats, then a zero attribute
            // word, 50 bytes in all.
            foreach (var v in new[] { nx / nn, ny / nn, nz / nn, ax, ay, az, bx, by, bz, cx, cy, cz })
                bw.Write((float)v);
            bw.Write((ushort)0);
        }

        // tool : null = tous les outils.
        public static List<double[][]> TubeRings(List<ToolPath> paths, int? tool = null, int sides = 6)
        {
            var sections = new List<double[][]>();
            foreach (var path in paths)
            {
                // With a tool given, only that tool's paths are meshed, giving one STL per
                // extruder.
                if (tool != null && path.Tool != tool.Value) continue;
                var pts = new List<P4> { path.Pts[0] };
                foreach (var p in path.Pts.Skip(1))
                {
                    var l = pts[pts.Count - 1];
                    // Consecutive duplicate points are dropped so every ring has a non-zero
                    // tangent.
                    if ((p.X - l.X) * (p.X - l.X) + (p.Y - l.Y) * (p.Y - l.Y) + (p.Z - l.Z) * (p.Z - l.Z) > 1e-12) pts.Add(p);
                }
                // Paths reduced to a single point are left out.
                if (pts.Count >= 2) sections.Add(Rings(pts, sides));
            }
            return sections;
        }

        public static int WriteStl(Stream stream, List<ToolPath> paths, int? tool = null, int sides = 6)
        {
            var sections = TubeRings(paths, tool, sides);
            // Each tube has two triangles per side between consecutive rings plus a fan of sides -
            // 2 triangles on each end cap: six sides over 10 rings gives 9 * 12 + 8 = 116.
            int count = sections.Sum(t => (t.Length - 1) * sides * 2 + 2 * (sides - 2));
            // leaveOpen keeps the caller's stream usable after the writer is disposed.
            using (var bw = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
            {
                // STL requires an 80-byte header, padded here with spaces, followed by the
                // triangle count.
                bw.Write(Encoding.ASCII.GetBytes("MorphoPath filament STL".PadRight(80)));
                bw.Write((uint)count);
                foreach (var t in sections)
                {
                    for (int i = 0; i + 1 < t.Length; i++)
                        for (int k = 0; k < sides; k++)
                        {
                            int k1 = (k + 1) % sides;
                            // Each quad between rings i and i+1 is split into two triangles.
                            Tri(bw, t[i], k, t[i + 1], k1, t[i + 1], k);
                            Tri(bw, t[i], k, t[i], k1, t[i + 1], k1);
                        }
                    var ra = t[0]; var rb = t[t.Length - 1];
                    for (int k = 1; k < sides - 1; k++)
                    {
                        // End caps are fans from vertex 0, wound in opposite directions at the two
                        // ends so both face away from the tube.
                        Tri(bw, ra, 0, ra, k + 1, ra, k);
                        Tri(bw, rb, 0, rb, k, rb, k + 1);
                    }
                }
            }
            // Returns the triangle count written in the header.
            return count;
        }
    }
}
