using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace MorphoPath.Example
{
    // Le départ : lit un maillage fermé (.obj), le pose sur le canevas avec les entrées Nom=valeur,
    // résout et imprime, pour chaque composant, son message, ses remarques et ses sorties.
    internal static class Program
    {
        private const int MaxLines = 8;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage : mono MorphoPath.Example.exe maillage.obj [Nom=valeur ...]");
                return 2;
            }
            var canvas = new Canvas(ReadObj(args[0]));
            // Nom=valeur : la valeur tapée sur chaque entrée de ce nom, sur tous les composants.
            foreach (var arg in args.Skip(1))
            {
                int eq = arg.IndexOf('=');
                if (eq <= 0 || !canvas.Set(arg.Substring(0, eq), arg.Substring(eq + 1)))
                {
                    Console.Error.WriteLine("Aucune entrée ne porte ce nom : " + arg);
                    return 2;
                }
            }

            var info = new MorphoPathInfo();
            Console.WriteLine(info.Name + " " + info.Version);
            canvas.Solve();
            foreach (var c in canvas.All)
            {
                Console.WriteLine();
                Console.WriteLine("== " + c.Name + (string.IsNullOrEmpty(c.Message) ? "" : " : " + c.Message));
                foreach (var level in new[] { GH_RuntimeMessageLevel.Remark, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error })
                    foreach (var m in c.RuntimeMessages(level)) Console.WriteLine("  [" + level + "] " + m);
                foreach (var o in c.Params.Output) Console.WriteLine("  " + o.NickName + " (" + o.Name + ") : " + Show(o.VolatileData));
            }
            return 0;
        }

        // Textes tels quels (les longs coupés à leurs premières lignes), le reste en nombre d'éléments.
        private static string Show(DataTree<object> data)
        {
            var items = data.AllData();
            if (items.Count == 0) return "(vide)";
            if (items.Count == 1 && (items[0] is string || items[0] is GH_ObjectWrapper))
            {
                var w = items[0] as GH_ObjectWrapper;
                var lines = (w != null ? w.Value : items[0]).ToString().Split('\n');
                if (lines.Length == 1) return lines[0];
                return lines.Length + " lignes\n    " + string.Join("\n    ", lines.Take(MaxLines))
                       + (lines.Length > MaxLines ? "\n    ..." : "");
            }
            string s = items.Count + " x " + items[0].GetType().Name;
            return data.BranchCount > 1 ? s + " en " + data.BranchCount + " branches" : s;
        }

        // .obj : lignes "v x y z" et "f a b c ..." (indices à partir de 1, "a/b/c" lu par son premier
        // nombre) ; un polygone devient un éventail de triangles.
        private static Mesh ReadObj(string path)
        {
            var pts = new List<Point3d>();
            var faces = new List<MeshFace>();
            Func<string, double> num = s => double.Parse(s, CultureInfo.InvariantCulture);
            foreach (var line in File.ReadLines(path))
            {
                var t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 4 && t[0] == "v") pts.Add(new Point3d(num(t[1]), num(t[2]), num(t[3])));
                if (t.Length < 4 || t[0] != "f") continue;
                var ix = t.Skip(1).Select(s => int.Parse(s.Split('/')[0], CultureInfo.InvariantCulture) - 1).ToList();
                for (int k = 1; k + 1 < ix.Count; k++) faces.Add(new MeshFace(ix[0], ix[k], ix[k + 1]));
            }
            var mesh = new Mesh();
            mesh.Vertices.AddVertices(pts);
            mesh.Faces.AddFaces(faces);
            return mesh;
        }
    }
}
