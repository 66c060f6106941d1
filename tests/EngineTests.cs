/*
 * These xUnit tests drive Engine from settings to output files. Helpers build square contours,
 * stack them into layers and run Engine.Build with a Params that each test adjusts through a
 * callback. The resulting tool paths are checked for tool assignment, geometry and Z. Hand-made
 * paths are fed to Engine.GCode, FilamentUsed and WriteStl, and their output is compared line by
 * line or by byte and triangle counts. Each test creates its own Params, so no state is shared
 * between tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MorphoPath.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Corners run counter-clockwise and the polygon is left open. For example, Square(0, 0,
        /// 20) gives (0,0), (20,0), (20,20), (0,20).
        /// </summary>
        static List<V2> Square(double x0, double y0, double s)
        {
            return new List<V2> { new V2(x0, y0), new V2(x0 + s, y0), new V2(x0 + s, y0 + s), new V2(x0, y0 + s) };
        }
        static List<Layer> Layers(int n, params List<V2>[] polys)
        {
            // Layer i sits at height 0.2 * (i + 1), so n = 3 gives 0.2, 0.4 and 0.6, and every
            // layer gets the same polygons.
            return Enumerable.Range(0, n).Select(i => new Layer(0.2 * (i + 1), polys.ToList())).ToList();
        }
        /// <summary>
        /// Starts from default Params and lets the caller change only the settings under test
        /// before building.
        /// </summary>
        static List<ToolPath> Build(int n, Action<Params> set, params List<V2>[] polys)
        {
            var p = new Params();
            set(p);
            return Engine.Build(Layers(n, polys), p);
        }
        static ToolPath Path(int tool, params double[] xyz)
        {
            var pts = new List<P4>();
            // Each consecutive triple of values becomes one point with width 0.45. Every path made
            // here has the kind "wall".
            for (int i = 0; i < xyz.Length; i += 3) pts.Add(new P4(xyz[i], xyz[i + 1], xyz[i + 2], 0.45));
            return new ToolPath(tool, "wall", pts);
        }

        [Fact]
        public void Parse_combines_on_plus_and_cycles_on_slash()
        {
            // Case and surrounding spaces are ignored, plus joins patterns within a group, slash
            // starts the next group, and "none" gives an empty group.
            var g = Engine.Parse(" Sine + Saw/none", Engine.Walls);
            Assert.Equal(new[] { "sine", "saw" }, g[0]);
            Assert.Empty(g[1]);
            // An empty string still yields exactly one group, and that group is empty.
            Assert.Empty(Assert.Single(Engine.Parse("", Engine.Fills)));
            var e = Assert.Throws<ArgumentException>(() => Engine.Parse("sine+spiralz", Engine.Walls));
            Assert.Contains("'spiralz'", e.Message);
            // Une couche sur deux reprend le contour tel quel (4 coins + retour au départ).
            var paths = Build(2, p => p.Wall = "sine/none", Square(0, 0, 20));
            Assert.True(paths[0].Pts.Count > 100);
            Assert.Equal(5, paths[1].Pts.Count);
        }

        [Fact]
        public void Build_refuses_bad_settings()
        {
            // Each key must appear in the exception message, so the map ties every bad setting to
            // the word its error has to name.
            var bad = new Dictionary<string, Action<Params>>
            {
                { "tools", p => p.Tools = "zigzag" }, { "rows", p => p.Rows = 0 }, { "layer_h", p => p.LayerH = 0 },
                { "rise", p => p.Rise = 0 }, { "spacing", p => p.Spacing = 0.2 }, { "cell", p => p.Cell = 0.5 },
                { "zlen", p => { p.Zamp = 1; p.Zlen = 0; } }, { "spiralz", p => p.Fill = "spiralz" }
            };
            foreach (var kv in bad)
                Assert.Contains(kv.Key, Assert.Throws<ArgumentException>(() => Build(1, kv.Value, Square(0, 0, 20))).Message);
        }

        [Fact]
        public void Tool_modes_split_bands_strands_single()
        {
            // Four layers at 0.2 to 0.8 with Rows = 2, so that bands mode can split them into two
            // pairs.
            Func<string, string, List<ToolPath>> run = (tools, wall) => Build(4, p =>
            {
                p.Tools = tools; p.Wall = wall; p.Fill = "diagonal"; p.Rows = 2;
            }, Square(0, 0, 20));
            var split = run("split", "sine");
            // In split mode, walls go to tool 0 and every other kind goes to tool 1.
            Assert.All(split, t => Assert.Equal(t.Kind == "wall" ? 0 : 1, t.Tool));
            // Chaque couche commence par l'outil en place : un changement par couche.
            Assert.Equal(4, split.Zip(split.Skip(1), (a, b) => a.Tool != b.Tool).Count(x => x));
            // In bands mode, paths starting above Z 0.5 (layers at 0.6 and 0.8) must use tool 1,
            // and the lower two layers tool 0.
            Assert.All(run("bands", "sine"), t => Assert.Equal(t.Pts[0].Z > 0.5 ? 1 : 0, t.Tool));
            var strands = run("strands", "braid");
            // With braid walls over four layers, eight wall paths land on tool 0 and four on tool
            // 1, while fills stay on tool 1.
            Assert.Equal(new[] { 8, 4 }, new[] { 0, 1 }.Select(k => strands.Count(t => t.Kind == "wall" && t.Tool == k)));
            Assert.All(strands.Where(t => t.Kind == "fill"), t => Assert.Equal(1, t.Tool));
            Assert.All(run("single", "sine"), t => Assert.Equal(0, t.Tool));
        }

        [Fact]
        public void Walls_follow_each_contour_and_fills_stay_inside_outline_out_of_hole()
        {
            var paths = Build(2, p => p.Fill = "diagonal+crosshatch+spiral+radial+phyllo+cellular+gyroid+flow+random",
                              Square(0, 0, 40), Square(12, 12, 16));
            // Outside the box [a,b]² this returns the Euclidean distance to it, and inside it
            // returns the distance to the nearest edge. For example, (41,0) against 0..40 gives 1,
            // and (5,20) gives 5.
            Func<V3, double, double, double> dist = (q, a, b) =>
            {
                double dx = Math.Max(a - q.X, Math.Max(0, q.X - b)), dy = Math.Max(a - q.Y, Math.Max(0, q.Y - b));
                return dx > 0 || dy > 0 ? Math.Sqrt(dx * dx + dy * dy) : Math.Min(Math.Min(q.X - a, b - q.X), Math.Min(q.Y - a, b - q.Y));
            };
            var walls = paths.Where(t => t.Kind == "wall").ToList();
            // Two layers times two contours, the outline and the hole, give four wall paths.
            Assert.Equal(4, walls.Count);
            // Each wall must stay within 1.2 of a single contour, either the outline or the hole.
            Assert.All(walls, t => Assert.True(t.Pts.All(q => dist(new V3(q.X, q.Y, 0), 0, 40) <= 1.2 + 1e-9)
                                               || t.Pts.All(q => dist(new V3(q.X, q.Y, 0), 12, 28) <= 1.2 + 1e-9)));
            // Segment midpoints are checked too, so a segment whose two ends lie outside the hole
            // but which crosses it is still caught.
            var fill = paths.Where(t => t.Kind == "fill").SelectMany(t =>
                t.Pts.Zip(t.Pts.Skip(1), (a, b) => new V3((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0))
                     .Concat(t.Pts.Select(q => new V3(q.X, q.Y, 0)))).ToList();
            Assert.All(fill, q => Assert.True(q.X > -1e-6 && q.X < 40 + 1e-6 && q.Y > -1e-6 && q.Y < 40 + 1e-6
                                              && !(q.X > 12 + 1e-6 && q.X < 28 - 1e-6 && q.Y > 12 + 1e-6 && q.Y < 28 - 1e-6)));
            // The fill must reach both sides of the hole and not only one half.
            Assert.Contains(fill, q => q.X < 12);
            Assert.Contains(fill, q => q.X > 28);
        }

        [Fact]
        public void Vase_ramps_one_contour_and_nonplanar_Z_fades_in()
        {
            var vase = Build(3, p => { p.Vase = true; p.Wall = "none"; p.Fill = "diagonal"; }, Square(0, 0, 20));
            // In vase mode the first layer still gets a planar fill at Z 0.2.
            Assert.Contains(vase, t => t.Kind == "fill" && t.Pts[0].Z == 0.2);
            // Only ramps that start at or above the first layer and end above 0.3 are kept. Each
            // ramp climbs one layer height, so the second goes from 0.4 to 0.6.
            var ramps = vase.Where(t => t.Pts[0].Z > 0.19 && t.Pts.Last().Z > 0.3).ToList();
            Assert.Equal(2, ramps.Count);
            Assert.All(ramps, t => Assert.Equal("wall", t.Kind));
            Assert.Equal(0.6, ramps[1].Pts.Last().Z, 9);
            Assert.Equal(0.4, ramps[1].Pts[0].Z, 9);

            // Sommets en (5, 0), (15, 0)... : sin(kx) cos(ky) vaut ±1, Zamp atteint à partir de la couche 10.
            var z = Build(12, p => { p.Zamp = 0.5; p.Zlen = 20; p.Wall = "none"; }, Square(5, 0, 10));
            // This is the largest deviation from the nominal layer height. The expected 0, 0.25
            // and 0.5 mean no offset on layer 0 and half the amplitude at layer 5.
            Func<int, double> dz = li => z[li].Pts.Max(q => Math.Abs(q.Z - 0.2 * (li + 1)));
            Assert.Equal(new[] { 0, 0.25, 0.5 }, new[] { dz(0), dz(5), dz(11) }.Select(v => Math.Round(v, 9)));

            // With Wvar 0.5, widths must swing to between 1.45 and 1.5 times 0.45 at the top and
            // 0.5 to 0.55 times at the bottom.
            var w = Build(1, p => p.Wvar = 0.5, Square(0, 0, 20))[0].Pts.Select(q => q.W).ToList();
            Assert.InRange(w.Max(), 0.45 * 1.45, 0.45 * 1.5 + 1e-9);
            Assert.InRange(w.Min(), 0.45 * 0.5 - 1e-9, 0.45 * 0.55);
        }

        [Fact]
        public void GCode_header_travel_tool_change_speeds_and_extrusion()
        {
            var p = new Params { T0Temp = 200, T1Temp = 220, BedTemp = 55 };
            var paths = new List<ToolPath>
            {
                Path(0, 0, 0, 0.2, 10, 0, 0.2, 10, 10, 0.2),
                Path(0, 10, 10.5, 0.4, 0, 10.5, 0.4),
                Path(1, 50, 50, 0.4, 60, 50, 0.4)
            };
            // The first line is the settings header, so the comparison below skips it.
            var gc = Engine.GCode(paths, p).Split('\n');
            Assert.StartsWith("; MorphoPath DNA {\"wall\": \"sine\"", gc[0]);
            // Sans les valeurs E : première couche à mi-vitesse (F900), ralentie au virage (F720),
            // petit écart franchi sans rétraction, changement d'outil rétracté puis survolé de hop.
            var expected = "G21 G90 M83 M140_S55 M104_T0_S200 M104_T1_S220 M190_S55 M109_T0_S200 M109_T1_S220 G28 G92_E0 T0 "
                + "G1_E-0.80_F2400 G0_Z1.100_F9000 G0_X0.000_Y0.000_F9000 G0_Z0.200 G1_E0.80_F2400 "
                + "G1_X10.000_Y0.000_Z0.200_F900 G1_X10.000_Y10.000_Z0.200_F720 "
                + "G0_X10.000_Y10.500_Z0.400_F9000 M106_S255 G1_X0.000_Y10.500_Z0.400_F1800 "
                + "G1_E-0.80_F2400 T1 G0_Z1.300_F9000 G0_X50.000_Y50.000_F9000 G0_Z0.400 G1_E0.80_F2400 "
                + "G1_X60.000_Y50.000_Z0.400_F1800 G1_E-0.80_F2400 M104_T0_S0 M104_T1_S0 M140_S0 M107 G91 G0_Z10 G90 M84 ";
            // Underscores in the expected string stand for spaces. E values are stripped only from
            // G1 moves that carry X, Y and Z, so retraction lines are compared in full.
            Assert.Equal(expected.Split(' ').Select(l => l.Replace('_', ' ')), gc.Skip(1).Select(l => Regex.Replace(l, @"^(G1 X\S+ Y\S+ Z\S+) E\S+", "$1")));
            // La somme des E de chaque outil est le filament compté par FilamentUsed.
            var e = new double[2];
            int tool = 0;
            // The running tool switches on the T1 line, and only G1 lines with X and a
            // non-negative E add filament.
            foreach (var l in gc)
            {
                if (l == "T1") tool = 1;
                var m = Regex.Match(l, "^G1 X.* E([0-9.]+)");
                if (m.Success) e[tool] += double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            var used = Engine.FilamentUsed(paths, p);
            Assert.Equal(used[0], e[0], 4);
            Assert.Equal(used[1], e[1], 4);
            // A filament setting of zero must make GCode refuse to run.
            p.Filament = 0;
            Assert.Throws<ArgumentException>(() => Engine.GCode(paths, p));
        }

        [Fact]
        public void Stl_counts_triangles_and_bytes_per_tool()
        {
            // Le point répété est ignoré : 3 anneaux, 2 x 12 côtés + 2 x 4 bouchons.
            var paths = new List<ToolPath> { Path(0, 0, 0, 0, 5, 0, 0, 5, 0, 0, 5, 5, 0), Path(1, 0, 0, 1, 5, 0, 1) };
            var s = new MemoryStream();
            // Tool 0 is selected, and the return value is the triangle count.
            Assert.Equal(32, Engine.WriteStl(s, paths, 0, 6));
            // Binary STL size is an 84-byte header and count plus 50 bytes per triangle.
            Assert.Equal(84 + 50 * 32, s.Length);
            // The triangle count is stored as a little-endian uint32 at byte offset 80.
            Assert.Equal(32u, BitConverter.ToUInt32(s.ToArray(), 80));
            // Passing null writes both tools, which adds 20 triangles for the tool 1 path.
            Assert.Equal(32 + 20, Engine.WriteStl(new MemoryStream(), paths, null, 6));
        }
    }
}
