using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using MorphoPath.Example;
using Rhino.Geometry;
using Xunit;

namespace MorphoPath.Tests
{
    // Les composants créés, branchés et résolus comme le départ (example/) le fait.
    public class ComponentTests
    {
        static Mesh MeshOf(IEnumerable<Point3d> pts, IEnumerable<MeshFace> faces)
        {
            var m = new Mesh();
            m.Vertices.AddVertices(pts);
            m.Faces.AddFaces(faces);
            return m;
        }
        /// <summary>
        /// Vertex i takes x, y and z from bits 0, 1 and 2 of i, so i = 6 (binary 110) sits at (0,
        /// sy, sz); the six quads are bottom, top, the y = 0 and y = sy sides, then the x = 0 and x
        /// = sx sides.
        /// </summary>
        static Mesh Box(double sx, double sy, double sz)
        {
            return MeshOf(Enumerable.Range(0, 8).Select(i => new Point3d((i & 1) * sx, (i >> 1 & 1) * sy, (i >> 2) * sz)),
                         new[] { new MeshFace(0, 2, 3, 1), new MeshFace(4, 5, 7, 6), new MeshFace(0, 1, 5, 4),
                                 new MeshFace(2, 6, 7, 3), new MeshFace(0, 4, 6, 2), new MeshFace(1, 3, 7, 5) });
        }
        // Anneaux : extérieur bas, extérieur haut, intérieur bas, intérieur haut.
        static Mesh Tube(double R, double r, double h, int n)
        {
            // Because v wraps k modulo n, each ring's last quad closes back onto index ring * n.
            // Vertex i lies on ring i / n, with radius R for rings 0 and 1 and r for rings 2 and
            // 3, and with height 0 or h as the ring is even or odd. Since i = ring * n + k, its
            // angle 2πi/n equals 2πk/n. For each k, the four quads are the outer wall, the inner
            // wall, the top ring and the bottom ring.
            Func<int, int, int> v = (ring, k) => ring * n + k % n;
            return MeshOf(Enumerable.Range(0, 4 * n).Select(i => new Point3d((i < 2 * n ? R : r) * Math.Cos(2 * Math.PI * i / n),
                                                                            (i < 2 * n ? R : r) * Math.Sin(2 * Math.PI * i / n), i / n % 2 * h)),
                         Enumerable.Range(0, n).SelectMany(k => new[] {
                             new MeshFace(v(0, k), v(0, k + 1), v(1, k + 1), v(1, k)), new MeshFace(v(2, k), v(3, k), v(3, k + 1), v(2, k + 1)),
                             new MeshFace(v(1, k), v(1, k + 1), v(3, k + 1), v(3, k)), new MeshFace(v(0, k), v(2, k), v(2, k + 1), v(0, k + 1)) }));
        }
        // Une paroi verticale seule : ouverte, ses sections ne se ferment pas.
        static Mesh Open() { return MeshOf(new[] { new Point3d(0, 0, 0), new Point3d(9, 0, 0), new Point3d(9, 0, 2), new Point3d(0, 0, 2) }, new[] { new MeshFace(0, 1, 2, 3) }); }

        /// <summary>
        /// Hands a Brep rather than a mesh to the slicer's Geometry input, so the slicer's refusal
        /// can be checked.
        /// </summary>
        sealed class BrepGoo : IGH_GeometricGoo { public object ScriptVariable() { return new Brep(); } }

        /// <summary>
        /// Each argument is split at its first '=', so a value may itself contain '='. The assert
        /// requires Set to accept every name before the canvas solves.
        /// </summary>
        static Canvas Solve(Mesh mesh, params string[] inputs)
        {
            var c = new Canvas(mesh);
            foreach (var kv in inputs) Assert.True(c.Set(kv.Substring(0, kv.IndexOf('=')), kv.Substring(kv.IndexOf('=') + 1)));
            c.Solve();
            return c;
        }
        /// <summary>
        /// Drives one component with no canvas around it. Values land as persistent data, which is
        /// used only while no source is wired, and ComputeData solves once. The values stay strings
        /// until the stub's DataAccess converts them on reading.
        /// </summary>
        static T Run<T>(T comp, params string[] inputs) where T : GH_Component
        {
            foreach (var kv in inputs) Canvas.Input(comp, kv.Substring(0, kv.IndexOf('='))).SetPersistentData(kv.Substring(kv.IndexOf('=') + 1));
            comp.ComputeData();
            return comp;
        }
        static string Msg(GH_Component c, GH_RuntimeMessageLevel level) { return string.Join("\n", c.RuntimeMessages(level)); }
        /// <summary>
        /// Expects exactly one item, wrapped in GH_ObjectWrapper, on the named output; Single
        /// throws on zero or several.
        /// </summary>
        static T Item<T>(GH_Component c, string nick) { return (T)((GH_ObjectWrapper)Canvas.Data(c, nick).Single()).Value; }
        /// <summary>
        /// A fresh folder under the system temp path, named by a new Guid, so runs never share
        /// files.
        /// </summary>
        static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName; }

        [Fact]
        public void Plugin_and_components_identify_themselves()
        {
            var info = new MorphoPathInfo();
            Assert.Equal("MorphoPath 1.2.0", info.Name + " " + info.Version);
            Assert.NotEqual(Guid.Empty, info.Id);
            Assert.Equal(24, info.Icon.Width);
            // Canvas(null) builds the components without any geometry, which is enough to read
            // their metadata.
            var all = new Canvas(null).All;
            // Seven distinct, non-empty guids are required; a duplicated guid would collapse in
            // Distinct and lower the count.
            Assert.Equal(7, all.Select(c => c.ComponentGuid).Where(g => g != Guid.Empty).Distinct().Count());
            Assert.All(all, c => Assert.True(c.Category == "MorphoPath" && c.Name.StartsWith("MorphoPath ") && c.Icon_24x24.Height == 24));
        }

        [Fact]
        public void Pattern_inputs_reach_the_toolpath()
        {
            // Each setting gets its own recognisable value, so each one can be found in the
            // serialized string checked below.
            var c = Solve(Box(10, 10, 1), "Wall=saw+sine", "Fill=diagonal", "Amplitude=0.8", "Period=5", "Rise=7", "Strands=2",
                          "Rows=3", "Spacing=2.5", "Angle=30", "Rotation=5", "Cell=4", "CrossHeight=0.2", "ZAmplitude=0.1",
                          "ZWavelength=30", "WidthVariation=1.5", "Seed=9", "Vase=true");
            Assert.Equal("saw+sine | diagonal", c.Pattern.Message);
            // WidthVariation must earn a remark while the solution still reaches the toolpath.
            Assert.Contains("WidthVariation", Msg(c.Pattern, GH_RuntimeMessageLevel.Remark));
            Assert.Contains("{\"wall\": \"saw+sine\", \"fill\": \"diagonal\", \"amp\": 0.8, \"period\": 5, \"rise\": 7, \"strands\": 2, "
                            + "\"rows\": 3, \"spacing\": 2.5, \"angle\": 30, \"rot\": 5, \"cell\": 4, \"cross_h\": 0.2, \"zamp\": 0.1, "
                            + "\"zlen\": 30, \"wvar\": 1.5, \"seed\": 9, \"vase\": true, ", Item<PathSet>(c.Toolpath, "TP").P.Dna());
        }

        [Theory]
        [InlineData("Wall=spiralz", "motif inconnu 'spiralz'")]
        [InlineData("Fill=sine", "motif inconnu 'sine'")]
        [InlineData("Period=0", "Period, Spacing > 0")]
        [InlineData("Spacing=-1", "Period, Spacing > 0")]
        [InlineData("Cell=0.5", "Period, Spacing > 0")]
        [InlineData("Rise=0", "Period, Spacing > 0")]
        [InlineData("ZWavelength=0", "Period, Spacing > 0")]
        [InlineData("Rows=0", "Period, Spacing > 0")]
        [InlineData("Strands=0", "Period, Spacing > 0")]
        public void Pattern_refuses(string input, string error)
        {
            // Every bad value must stop the component with an error and leave Pt empty. A Cell of
            // 0.5 and zero Rise, ZWavelength, Rows or Strands all share the prefix of the Period
            // and Spacing message.
            var p = Run(new PatternComponent(), input);
            Assert.StartsWith(error, Msg(p, GH_RuntimeMessageLevel.Error));
            Assert.Empty(Canvas.Data(p, "Pt"));
        }

        [Fact]
        public void Machine_values_reach_slicer_and_toolpath()
        {
            var c = Solve(Box(10, 10, 1), "LayerHeight=0.25", "LineWidth=0.5", "Tools= Bands ", "Filament=2.85", "Flow=0.9",
                          "Speed=40", "CurvatureSlowdown=1", "Retract=1", "T0Temp=200", "T1Temp=220", "BedTemp=50",
                          "BedCenterX=100", "BedCenterY=90");
            // Tools was given with spaces and a capital letter, and the message expects the
            // trimmed, lowercase name.
            Assert.Equal("2.85 mm | bands", c.Machine.Message);
            // A box 1 high at a layer height of 0.25 gives 1 / 0.25 = 4 layers.
            Assert.Equal(4, Item<LayerSet>(c.Slicer, "L").Layers.Count);
            Assert.EndsWith("\"layer_h\": 0.25, \"line_w\": 0.5, \"tools\": \"bands\", \"filament\": 2.85, \"flow\": 0.9, \"speed\": 40, "
                            + "\"kcurv\": 1, \"retract\": 1, \"t0_temp\": 200, \"t1_temp\": 220, \"bed_temp\": 50, \"bed_cx\": 100, \"bed_cy\": 90}",
                            Item<PathSet>(c.Toolpath, "TP").P.Dna());
        }

        [Theory]
        [InlineData("Tools=zigzag", "Tools : split | bands | strands | single")]
        [InlineData("LineWidth=0", "LayerHeight, LineWidth, Filament, Flow, Speed doivent être > 0")]
        [InlineData("Retract=-1", "CurvatureSlowdown et Retract doivent être >= 0")]
        public void Machine_refuses(string input, string error)
        {
            var m = Run(new MachineComponent(), input);
            // Equal, not StartsWith, means this text must be the whole error output, so exactly
            // one error is raised.
            Assert.Equal(error, Msg(m, GH_RuntimeMessageLevel.Error));
            Assert.Empty(Canvas.Data(m, "Mc"));
        }

        [Fact]
        public void Machine_warns_once_per_rule()
        {
            var m = Run(new MachineComponent(), "LayerHeight=0.4", "T0Temp=100", "T1Temp=400", "BedTemp=150");
            // Four doubtful values yield three warnings, so the two tool temperatures fall under
            // one rule, and Mc still gets its single output.
            Assert.Equal(3, m.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count);
            Assert.Single(Canvas.Data(m, "Mc"));
        }

        [Fact]
        public void Slicer_cuts_layers_centred_on_the_bed()
        {
            var c = Solve(Box(10, 20, 3));
            var layers = Item<LayerSet>(c.Slicer, "L").Layers;
            // With the defaults, a box 3 high gives 15 layers from 0.2 to 3.0, that is 0.2 apart,
            // with the first one a full layer up.
            Assert.Equal(new[] { 15.0, 0.2, 3.0 }, new[] { layers.Count, layers[0].Z, layers[14].Z }.Select(v => Math.Round(v, 9)));
            var s = Canvas.Data(c.Slicer, "S").Cast<PolylineCurve>().ToList();
            Assert.Equal(15, s.Count);
            var pts = s.SelectMany(k => Enumerable.Range(0, k.PointCount).Select(k.Point)).ToList();
            // The 10 x 20 footprint must land centred on (110, 110): x runs from 105 to 115 and y
            // from 100 to 120.
            Assert.Equal(new[] { 105.0, 115, 100, 120 }, new[] { pts.Min(p => p.X), pts.Max(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.Y) });
            // Tube : deux contours par couche ; Height remet à l'échelle.
            var t = Solve(Tube(20, 12, 30, 16), "Height=3");
            // The tube is 40 across and 30 high. Height=3 scales it by 0.1 to 4 x 4 x 3, still 15
            // layers, each with an outer and an inner contour, hence 30 curves.
            Assert.Equal("15 couches | 4 x 4 x 3 mm", t.Slicer.Message);
            Assert.Equal(30, Canvas.Data(t.Slicer, "S").Count);
            // 9,6 / 0,2 tombe juste sous 48 : la couche du haut, entière, reste.
            Assert.Equal(48, Item<LayerSet>(Solve(Box(10, 10, 9.6)).Slicer, "L").Layers.Count);
        }

        [Fact]
        public void Slicer_refuses_warns_and_ends_quietly()
        {
            // Scaled to 500 high at 0.2 per layer, the box would need 2500 layers, over the limit
            // in the message, so no layers come out.
            var big = Solve(Box(10, 10, 10), "Height=500");
            Assert.Contains("2500 couches (max 2000)", Msg(big.Slicer, GH_RuntimeMessageLevel.Error));
            Assert.Empty(Canvas.Data(big.Slicer, "L"));
            // A 250-wide box only warns about the bed, and the single open wall of Open() must
            // warn that no contour closes.
            Assert.Contains("dépasse le plateau", Msg(Solve(Box(250, 10, 1)).Slicer, GH_RuntimeMessageLevel.Warning));
            Assert.Contains("Aucun contour fermé", Msg(Solve(Open()).Slicer, GH_RuntimeMessageLevel.Warning));
            // BrepGoo reaches Geometry as persistent data on a canvas built without a mesh.
            var brep = new Canvas(null);
            Canvas.Input(brep.Slicer, "Geometry").SetPersistentData(new BrepGoo());
            brep.Slicer.ComputeData();
            Assert.StartsWith("Geometry doit contenir", Msg(brep.Slicer, GH_RuntimeMessageLevel.Error));
            // With no geometry at all, the slicer must end with no error and no layers.
            var none = new Canvas(null);
            none.Slicer.ComputeData();
            Assert.Empty(none.Slicer.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Empty(Canvas.Data(none.Slicer, "L"));
        }

        [Fact]
        public void Toolpath_outputs_line_up_with_the_machine_width()
        {
            // A tube with no wall pattern and a diagonal fill. Each output list below must run in
            // step with the paths, one entry per path and in the same order.
            var c = Solve(Tube(20, 12, 2, 16), "Wall=none", "Fill=diagonal", "LineWidth=0.6");
            var paths = Item<PathSet>(c.Toolpath, "TP").Paths;
            var curves = Canvas.Data(c.Toolpath, "C").Cast<PolylineCurve>().ToList();
            Assert.Equal(paths.Count + " trajectoires", c.Toolpath.Message);
            Assert.Equal(paths.Select(t => t.Tool), Canvas.Data(c.Toolpath, "T").Cast<int>());
            Assert.Equal(paths.Select(t => t.Kind), Canvas.Data(c.Toolpath, "K").Cast<string>());
            // Pairs paths and curves by position, comparing the X of each path's last point with
            // the last point of its curve.
            Assert.Equal(paths.Select(t => t.Pts.Last().X), curves.Select(k => k.Point(k.PointCount - 1).X));
            Assert.All(paths.SelectMany(t => t.Pts), q => Assert.Equal(0.6, q.W));
        }

        [Fact]
        public void Toolpath_errors_and_warnings()
        {
            // Plain text on Layers, in place of the slicer's output, must be refused with this
            // error.
            var t = Run(new ToolpathComponent(), "Layers=abc");
            Assert.StartsWith("Layers : branche la sortie L", Msg(t, GH_RuntimeMessageLevel.Error));
            // A spacing of 0.1 must be refused, a ZAmplitude of 1.4 only warned about, and the
            // open wall must leave no toolpath, again as a warning.
            Assert.StartsWith("spacing doit être", Msg(Solve(Box(10, 10, 1), "Spacing=0.1").Toolpath, GH_RuntimeMessageLevel.Error));
            Assert.StartsWith("Z non plan", Msg(Solve(Box(10, 10, 1), "ZAmplitude=1.4").Toolpath, GH_RuntimeMessageLevel.Warning));
            Assert.StartsWith("Aucune trajectoire", Msg(Solve(Open()).Toolpath, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void Deconstruct_sorts_each_path_once_by_tool_and_by_kind()
        {
            // Each path must be counted once under its tool and once under its kind, so the two
            // tool outputs together hold every path.
            var c = Solve(Tube(20, 12, 1, 16), "Fill=diagonal");
            var paths = Item<PathSet>(c.Toolpath, "TP").Paths;
            Func<string, int> n = nick => Canvas.Data(c.Deconstruct, nick).Count;
            Assert.Equal(new[] { n("T0"), n("T1"), n("Wl"), n("Fi") },
                         new[] { paths.Count(t => t.Tool == 0), paths.Count(t => t.Tool == 1), paths.Count(t => t.Kind == "wall"), paths.Count(t => t.Kind == "fill") });
            Assert.Equal(paths.Count, n("T0") + n("T1"));
            // Start points must follow the path order; the check compares their Y values.
            Assert.Equal(paths.Select(t => t.Pts[0].Y), Canvas.Data(c.Deconstruct, "S").Cast<Point3d>().Select(p => p.Y));
            // Read as a tree, this output must hold one branch per path, and its last branch must
            // match the last path value for value.
            var w = Canvas.Output(c.Deconstruct, "W").VolatileData;
            Assert.Equal(paths.Count, w.BranchCount);
            Assert.Equal(paths.Last().Pts.Select(q => q.W), w.Branch(paths.Count - 1).Cast<double>());
        }

        [Fact]
        public void Gcode_is_lazy_and_export_writes_gcode_and_dna()
        {
            var file = Path.Combine(Temp(), "part.gcode");
            var c = Solve(Box(10, 10, 1), "Fill=diagonal", "File=" + file);
            // With nothing wired to G, no G-code is produced, and only the info text comes out.
            Assert.Empty(Canvas.Data(c.Gcode, "G"));
            var info = ((string)Canvas.Data(c.Gcode, "I").Single()).Split('\n');
            // The first info line counts the paths and five tool changes; each following line
            // starts with a tool name, T0 then T1.
            Assert.Equal(Item<PathSet>(c.Toolpath, "TP").Paths.Count + " trajectoires, 5 changements d'outil", info[0]);
            Assert.Equal(new[] { "T0", "T1" }, info.Skip(1).Select(l => l.Substring(0, 2)));
            // G branché : calculé sans écrire.
            new GH_Param().AddSource(Canvas.Output(c.Gcode, "G"));
            c.Gcode.ComputeData();
            var gc = (string)Canvas.Data(c.Gcode, "G").Single();
            // The file must still be absent until Export is set.
            Assert.False(File.Exists(file));
            c.Set("Export", "true");
            c.Gcode.ComputeData();
            // Once exported, the file holds exactly the G-code computed before, and a .json beside
            // it holds the D output.
            Assert.Equal(gc, File.ReadAllText(file));
            Assert.Equal(Canvas.Data(c.Gcode, "D").Single(), File.ReadAllText(Path.ChangeExtension(file, ".json")));
            Assert.EndsWith("écrit " + file, (string)Canvas.Data(c.Gcode, "I").Single());
        }

        [Fact]
        public void Gcode_export_warns_on_empty_file_and_reports_write_failure()
        {
            // Export without a File path only warns, while a path inside a folder that was never
            // created must fail to write with an error.
            Assert.Equal("File vide : rien n'est écrit", Msg(Solve(Box(10, 10, 1), "Export=true").Gcode, GH_RuntimeMessageLevel.Warning));
            var bad = Solve(Box(10, 10, 1), "Export=true", "File=" + Path.Combine(Temp(), "absent", "part.gcode"));
            Assert.StartsWith("Écriture impossible", Msg(bad.Gcode, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void Stl_previews_and_exports_one_binary_mesh_per_tool()
        {
            var dir = Temp();
            // Preview and Export are both on. With Fill=diagonal both tools appear, giving two
            // preview meshes and two files, part_T0.stl and part_T1.stl.
            var c = Solve(Box(10, 10, 1), "Fill=diagonal", "Preview=true", "Export=true", "File=" + Path.Combine(dir, "part.stl"));
            Assert.Equal(2, Canvas.Data(c.Stl, "M").Count);
            var info = ((string)Canvas.Data(c.Stl, "I").Single()).Split('\n');
            for (int t = 0; t < 2; t++)
            {
                var f = Path.Combine(dir, "part_T" + t + ".stl");
                Assert.StartsWith("écrit " + f, info[t]);
                // A binary STL has an 80-byte header and a 4-byte count, then 50 bytes per
                // triangle: 84 + 50 n, with n read from the info line. For example, 100 triangles
                // make 5084 bytes.
                Assert.Equal(84 + 50 * long.Parse(Regex.Match(info[t], @"\((\d+) triangles").Groups[1].Value), new FileInfo(f).Length);
            }
        }

        [Fact]
        public void Stl_sides_are_clamped_to_4_16()
        {
            // Sides=2 must be clamped to 4 and Sides=40 to 16. The expected counts come from
            // Engine.WriteStl writing to Stream.Null, and the info line must end with the count it
            // returns.
            var c = Solve(Box(10, 10, 1), "Wall=none", "Export=true", "Sides=2", "File=" + Path.Combine(Temp(), "a.stl"));
            var paths = Item<PathSet>(c.Toolpath, "TP").Paths;
            Assert.EndsWith("(" + Engine.WriteStl(Stream.Null, paths, 0, 4) + " triangles)", (string)Canvas.Data(c.Stl, "I").Single());
            c.Set("Sides", "40");
            c.Stl.ComputeData();
            Assert.EndsWith("(" + Engine.WriteStl(Stream.Null, paths, 0, 16) + " triangles)", (string)Canvas.Data(c.Stl, "I").Single());
            // Preview is left unset here, so no mesh is output.
            Assert.Empty(Canvas.Data(c.Stl, "M"));
        }
    }
}
