/*
 * These four Grasshopper components make up the path and export stages. The toolpath component
 * reads a LayerSet and optional pattern settings, merges their parameters, and calls Engine.Build
 * to get ordered ToolPath objects. It wraps the paths and the merged Params together in a PathSet.
 * The other three components all read that PathSet: one sorts the paths by tool and kind for
 * preview, one writes G-code plus a JSON of the parameters, and one turns per-tool tube rings into
 * meshes or binary STL files. Since the merged Params travel inside the PathSet, export uses the
 * same settings that produced the geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace MorphoPath
{
    /// <summary>Contour + paramètres -> trajectoires d'impression ordonnées (couches / T0 / T1).</summary>
    public class ToolpathComponent : MPComponent
    {
        public ToolpathComponent() : base("MorphoPath Toolpath", "Toolpath",
             "Génère les trajectoires : parois modulées + remplissage, Z variable, largeur active, outils T0/T1.",
             "3 | Paths") { }
        /// <summary>
        /// Grasshopper uses this GUID to recognise the component in saved definitions, so it must
        /// stay constant.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("c1a0f3d2-4444-4a2b-9c01-6d7e8f901a04"); } }
        protected override System.Drawing.Bitmap Icon { get { return Icons.Toolpath; } }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Layers", "L", "Couches (MorphoPath Slicer)", GH_ParamAccess.item);
            p.AddGenericParameter("Pattern", "Pt", "Motif (MorphoPath Pattern) ; défaut : sine | none", GH_ParamAccess.item);
            // When no pattern is connected, SolveInstance falls back to the parameters of a fresh
            // PatternSettings.
            p[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Toolpaths", "TP", "Trajectoires MorphoPath (vers G-code / STL)", GH_ParamAccess.item);
            p.AddCurveParameter("Paths", "C", "Trajectoires dans l'ordre d'impression", GH_ParamAccess.list);
            p.AddIntegerParameter("Tool", "T", "Extrudeur de chaque trajectoire (0 / 1)", GH_ParamAccess.list);
            p.AddTextParameter("Kind", "K", "wall / fill", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A null result here ends the solve with an error before any output is set.
            var ls = Get<LayerSet>(DA, 0);
            if (ls == null) { Fail("Layers : branche la sortie L d'un MorphoPath Slicer"); return; }
            var pp = Get<PatternSettings>(DA, 1);
            // Pattern values are taken first and then overwritten by the machine's values, so any
            // setting both objects carry comes from the machine.
            var p = Merge(pp == null ? new PatternSettings().P : pp.P, ls.Machine.P);
            List<ToolPath> paths;
            // Engine.Build may reject the parameters with an ArgumentException. Its message is
            // shown as a component failure rather than escaping.
            try { paths = Engine.Build(ls.Layers, p); }
            catch (ArgumentException e) { Fail(e.Message); return; }

            // limite imprimante : plus de 1.5 mm hors plan
            if (Math.Abs(p.Zamp) + p.CrossH > 1.5)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Z non plan > 1.5 mm : vérifier le dégagement de la buse");
            // An empty result still reaches the outputs below as empty lists; the warning only
            // flags it.
            if (paths.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Aucune trajectoire : les couches n'ont pas de contour fermé exploitable");

            Message = paths.Count + " trajectoires";
            // The merged parameters go with the paths so that the G-code and STL components read
            // the same settings that built them.
            DA.SetData(0, new GH_ObjectWrapper(new PathSet { Paths = paths, P = p }));
            // Only X, Y and Z become polyline vertices; the per-vertex width W is not kept in
            // these curves.
            DA.SetDataList(1, paths.Select(x => new PolylineCurve(x.Pts.Select(q => new Point3d(q.X, q.Y, q.Z)))));
            DA.SetDataList(2, paths.Select(x => x.Tool));
            DA.SetDataList(3, paths.Select(x => x.Kind));
        }

        /// <summary>Fusionne motif et machine : les paramètres machine gagnent sur leur doublon motif.</summary>
        private static Params Merge(Params pattern, Params machine)
        {
            // Assignments below go to the value returned by Clone rather than to the pattern
            // argument itself.
            var q = pattern.Clone();
            // Only the fields listed here are replaced; every other field, such as Zamp or CrossH,
            // keeps the pattern's value.
            q.LayerH = machine.LayerH; q.LineW = machine.LineW;
            q.Tools = machine.Tools; q.Filament = machine.Filament; q.Flow = machine.Flow;
            q.Speed = machine.Speed; q.Kcurv = machine.Kcurv; q.Retract = machine.Retract;
            q.T0Temp = machine.T0Temp; q.T1Temp = machine.T1Temp; q.BedTemp = machine.BedTemp;
            q.BedCx = machine.BedCx; q.BedCy = machine.BedCy;
            return q;
        }
    }

    /// <summary>Inspecteur : sépare les trajectoires par extrudeur et par famille (aperçu en couleurs).</summary>
    public class DeconstructComponent : MPComponent
    {
        public DeconstructComponent() : base("MorphoPath Deconstruct", "Deconstruct",
             "Trie les trajectoires par extrudeur et par famille (aperçu en couleurs, contrôle).", "3 | Paths") { }
        public override Guid ComponentGuid { get { return new Guid("c1a0f3d2-5555-4a2b-9c01-6d7e8f901a05"); } }
        protected override System.Drawing.Bitmap Icon { get { return Icons.Deconstruct; } }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Toolpaths", "TP", "Trajectoires (MorphoPath Toolpath)", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("T0", "T0", "Trajectoires de l'extrudeur T0", GH_ParamAccess.list);
            p.AddCurveParameter("T1", "T1", "Trajectoires de l'extrudeur T1", GH_ParamAccess.list);
            p.AddCurveParameter("Walls", "Wl", "Parois", GH_ParamAccess.list);
            p.AddCurveParameter("Fills", "Fi", "Remplissage", GH_ParamAccess.list);
            p.AddPointParameter("Start", "S", "Point de départ de chaque trajectoire", GH_ParamAccess.list);
            p.AddNumberParameter("Width", "W", "Largeur de cordon par sommet (arbre : une branche par trajectoire)", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var set = Get<PathSet>(DA, 0);
            if (set == null) { Fail("Toolpaths : branche la sortie TP d'un MorphoPath Toolpath"); return; }
            // This is the shared converter from a path's points to a polyline, reused by the four
            // filtered outputs.
            Func<ToolPath, PolylineCurve> cv = x => new PolylineCurve(x.Pts.Select(q => new Point3d(q.X, q.Y, q.Z)));
            // A path goes to the T0 or T1 output only if its tool is exactly 0 or 1. The kind
            // filters below likewise drop any kind other than "wall" or "fill".
            DA.SetDataList(0, set.Paths.Where(x => x.Tool == 0).Select(cv));
            DA.SetDataList(1, set.Paths.Where(x => x.Tool == 1).Select(cv));
            DA.SetDataList(2, set.Paths.Where(x => x.Kind == "wall").Select(cv));
            DA.SetDataList(3, set.Paths.Where(x => x.Kind == "fill").Select(cv));
            // The start of each path is its first stored vertex, listed in the same order as the
            // paths.
            DA.SetDataList(4, set.Paths.Select(x => new Point3d(x.Pts[0].X, x.Pts[0].Y, x.Pts[0].Z)));
            var tree = new DataTree<double>();
            for (int i = 0; i < set.Paths.Count; i++)
                tree.AddRange(set.Paths[i].Pts.Select(q => q.W), new GH_Path(i));
            DA.SetDataTree(5, tree);
        }
    }

    /// <summary>ToolPaths -> fichier G-code double extrusion + ADN (.json) à côté.</summary>
    public class GcodeComponent : MPComponent
    {
        public GcodeComponent() : base("MorphoPath G-code", "G-code",
             "G-code Marlin/Klipper double extrusion (T0/T1), E relatif, vitesse modulée par la courbure. Écrit aussi l'ADN (.json).", "4 | Export") { }
        public override Guid ComponentGuid { get { return new Guid("c1a0f3d2-6666-4a2b-9c01-6d7e8f901a06"); } }
        protected override System.Drawing.Bitmap Icon { get { return Icons.Gcode; } }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Toolpaths", "TP", "Trajectoires (MorphoPath Toolpath)", GH_ParamAccess.item);
            p.AddTextParameter("File", "F", "Chemin du .gcode (le .json de l'ADN est écrit à côté)", GH_ParamAccess.item);
            p.AddBooleanParameter("Export", "E", "Écrit le fichier", GH_ParamAccess.item, false);
            p[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Gcode", "G", "G-code complet. Calculé seulement si cette sortie est branchée ou si Export = True (après un nouveau branchement : clic droit > Recompute)", GH_ParamAccess.item);
            p.AddTextParameter("DNA", "D", "ADN du design (JSON des paramètres)", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Résumé : trajectoires, changements d'outil, filament par extrudeur", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var set = Get<PathSet>(DA, 0);
            if (set == null) { Fail("Toolpaths : branche la sortie TP d'un MorphoPath Toolpath"); return; }
            string file = null; bool write = false;
            DA.GetData(1, ref file);
            DA.GetData(2, ref write);
            // G-code lazy : construit seulement si sa sortie est branchée (ou Export = True)
            var paths = set.Paths; var p = set.P;
            string gc = null;
            // The text is built only when Export is true or output G has a recipient; otherwise gc
            // stays null and G outputs null.
            if (write || Params.Output[0].Recipients.Count > 0)
            {
                try { gc = Engine.GCode(paths, p); }
                catch (ArgumentException e) { Fail(e.Message); return; }
                // un G-code de plusieurs Mo branché sur un Panel peut figer Grasshopper à l'affichage
                if (gc.Length > 20 * 1000 * 1000 && Params.Output[0].Recipients.Count > 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "G-code de " + gc.Length / 1000000 + " Mo : un Panel branché sur G peut figer Grasshopper");
            }

            var info = new List<string>();
            // Tool changes are counted over neighbouring pairs. For tools 0,0,1,0 the pairs are
            // (0,0), (0,1) and (1,0), which gives 2 changes.
            info.Add(paths.Count + " trajectoires, " + paths.Zip(paths.Skip(1), (a, b) => a.Tool != b.Tool).Count(x => x)
                     + " changements d'outil");
            // Each entry holds one extruder's filament amount; dividing by 1000 reports it in
            // metres alongside the filament diameter.
            foreach (var kv in Engine.FilamentUsed(paths, p))
                info.Add(string.Format("T{0} : {1:F2} m de filament {2:F2} mm", kv.Key, kv.Value / 1000.0, p.Filament));

            if (write)
            {
                if (string.IsNullOrWhiteSpace(file))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "File vide : rien n'est écrit");
                else try
                {
                    // Export being true forces the branch above, so gc has been built by this
                    // point.
                    File.WriteAllText(file, gc);
                    // The parameter JSON takes the G-code path with its extension swapped, e.g.
                    // part.gcode becomes part.json.
                    File.WriteAllText(Path.ChangeExtension(file, ".json"), p.Dna());
                    info.Add("écrit " + file);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                          || e is ArgumentException || e is NotSupportedException)
                { Fail("Écriture impossible : " + e.Message); }
            }
            Message = write ? "export" : "aperçu";
            DA.SetData(0, gc);
            // The DNA output is set on every solve, whether or not anything is exported.
            DA.SetData(1, p.Dna());
            DA.SetData(2, string.Join("\n", info));
        }
    }

    /// <summary>Cordon en volume : un maillage par extrudeur + écriture binaire par T.</summary>
    public class StlComponent : MPComponent
    {
        public StlComponent() : base("MorphoPath STL", "STL",
             "Cordon de filament en volume (tube, rayon = largeur / 2) : maillage d'aperçu et STL binaire par extrudeur.", "4 | Export") { }
        public override Guid ComponentGuid { get { return new Guid("c1a0f3d2-7777-4a2b-9c01-6d7e8f901a07"); } }
        protected override System.Drawing.Bitmap Icon { get { return Icons.Stl; } }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Toolpaths", "TP", "Trajectoires (MorphoPath Toolpath)", GH_ParamAccess.item);
            p.AddTextParameter("File", "F", "Chemin du .stl (écrit nom_T0.stl et nom_T1.stl)", GH_ParamAccess.item);
            p.AddBooleanParameter("Export", "E", "Écrit les fichiers", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Preview", "P", "Construit le maillage d'aperçu (lourd sur grosses pièces)", GH_ParamAccess.item, false);
            p.AddIntegerParameter("Sides", "N", "Côtés du tube (4..16)", GH_ParamAccess.item, 6);
            p[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("Mesh", "M", "Cordon par extrudeur (un maillage pour T0, un pour T1)", GH_ParamAccess.list);
            p.AddTextParameter("Info", "I", "Fichiers écrits", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var set = Get<PathSet>(DA, 0);
            if (set == null) { Fail("Toolpaths : branche la sortie TP d'un MorphoPath Toolpath"); return; }
            string file = null; bool write = false, prev = false; int sides = 6;
            DA.GetData(1, ref file);
            DA.GetData(2, ref write);
            DA.GetData(3, ref prev);
            DA.GetData(4, ref sides);
            // Sides is clamped to the range 4..16, e.g. 20 becomes 16 and 2 becomes 4.
            sides = Math.Max(4, Math.Min(16, sides));
            // extrudeurs présents, ordre stable (par numéro)
            var tools = set.Paths.Select(x => x.Tool).Distinct().OrderBy(x => x).ToList();

            var info = new List<string>();
            // Meshes are built only when Preview is true; otherwise output M is left unset and no
            // rings are computed for it.
            if (prev)
                DA.SetDataList(0, tools.Select(t =>
                    ToMesh(Engine.TubeRings(set.Paths, t, sides), sides)));
            if (write)
            {
                if (string.IsNullOrWhiteSpace(file))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "File vide : rien n'est écrit");
                else
                {
                    try
                    {
                        // Resolving to a full path first lets a relative name find its folder from
                        // the process's current directory.
                        string folder = Path.GetDirectoryName(Path.GetFullPath(file));
                        string baseName = Path.GetFileNameWithoutExtension(file);
                        foreach (var t in tools)
                        {
                            // One file is written per tool, e.g. C:\out\vase.stl gives
                            // C:\out\vase_T0.stl and C:\out\vase_T1.stl.
                            string f = Path.Combine(folder, baseName + "_T" + t + ".stl");
                            // File.Create overwrites an existing file, and the using block closes
                            // the stream once WriteStl has returned its triangle count.
                            using (var s = File.Create(f))
                                info.Add("écrit " + f + " (" + Engine.WriteStl(s, set.Paths, t, sides) + " triangles)");
                        }
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                              || e is ArgumentException || e is NotSupportedException)
                    { Fail("Écriture impossible : " + e.Message); }
                }
            }
            DA.SetData(1, string.Join("\n", info));
        }

        /// <summary>Anneaux de tube -> Mesh : arêtes partagées à l'identique (vraie surface fermée).</summary>
        private static Mesh ToMesh(List<double[][]> tubes, int sides)
        {
            // Each element of tubes is one tube: an array of rings, where each ring is a flat
            // array of 3 × sides coordinates.
            var verts = new List<Point3d>();
            var faces = new List<MeshFace>();
            foreach (var ring in tubes)
            {
                // b0 is where this tube's vertices start in the shared list, so face indices stay
                // correct as more tubes are appended.
                int b0 = verts.Count;
                foreach (var a in ring)
                    for (int k = 0; k < sides; k++)
                        verts.Add(new Point3d(a[3 * k], a[3 * k + 1], a[3 * k + 2]));
                // Each pair of neighbouring rings is joined by one quad per side. Ring vertices
                // sit at indices b0 + i × sides + k.
                for (int i = 0; i + 1 < ring.Length; i++)
                    for (int k = 0; k < sides; k++)
                    {
                        // The modulo closes the tube around its axis: with 6 sides, k = 5 pairs
                        // with k2 = 0.
                        int k2 = (k + 1) % sides;
                        faces.Add(new MeshFace(b0 + i * sides + k, b0 + i * sides + k2,
                                               b0 + (i + 1) * sides + k2, b0 + (i + 1) * sides + k));
                    }
                // last is the index of the first vertex of the final ring, where the end cap is
                // fanned.
                int last = b0 + (ring.Length - 1) * sides;
                // Each cap is a triangle fan of sides − 2 triangles; with 6 sides, k runs from 1
                // to 4. The start and end caps list their vertices in opposite orders, so they
                // face opposite ways.
                for (int k = 1; k < sides - 1; k++)
                {
                    faces.Add(new MeshFace(b0, b0 + k + 1, b0 + k));
                    faces.Add(new MeshFace(last, last + k, last + k + 1));
                }
            }
            var mesh = new Mesh();
            mesh.Vertices.AddVertices(verts);
            mesh.Faces.AddFaces(faces);
            // Normals are computed from the faces after all tubes are added, and Compact then
            // removes unused vertices and invalid faces.
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }
    }
}
