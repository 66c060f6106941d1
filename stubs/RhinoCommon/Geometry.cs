// Stand-in for RhinoCommon, the Rhino host's geometry library, which no registry serves and which
// can't run here. Only the members that MorphoPath, example/ and tests/ call, doing the real work.
// Brep, SubD, Extrusion, Surface and MeshingParameters are types only: meshing them is Rhino's
// kernel, which is not rebuilt (Mesh.CreateFromBrep, Mesh.CreateFromSubD and ToBrep give null).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal (double, double, double) Key { get { return (X, Y, Z); } }
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public Point3d Center { get { return new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2); } }
        public Vector3d Diagonal { get { return new Vector3d(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z); } }
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d Normal;
        /// <summary>
        /// The normal is stored as given, so Distance is scaled by its length; RhinoCommon's Plane
        /// unitizes its normal.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; Normal = normal; }
        internal double Distance(Point3d p)
        {
            return (p.X - Origin.X) * Normal.X + (p.Y - Origin.Y) * Normal.Y + (p.Z - Origin.Z) * Normal.Z;
        }
    }

    /// <summary>Affine transform, rows of a 3 x 4 matrix.</summary>
    public struct Transform
    {
        private double[,] m;
        public static Transform Scale(Point3d anchor, double f)
        {
            return new Transform { m = new[,] { { f, 0, 0, anchor.X * (1 - f) }, { 0, f, 0, anchor.Y * (1 - f) }, { 0, 0, f, anchor.Z * (1 - f) } } };
        }
        internal Point3d Apply(Point3d p)
        {
            var a = m;
            Func<int, double> row = r => a[r, 0] * p.X + a[r, 1] * p.Y + a[r, 2] * p.Z + a[r, 3];
            return new Point3d(row(0), row(1), row(2));
        }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> pts) : base(pts) { }
        public bool IsClosed { get { return Count > 2 && this[0].Key.Equals(this[Count - 1].Key); } }
    }

    public abstract class GeometryBase { }
    public class Brep : GeometryBase { }
    public class SubD : GeometryBase { }
    public class Surface : GeometryBase { public Brep ToBrep() { return null; } }
    public class Extrusion : Surface { }
    public class MeshingParameters { public static MeshingParameters QualityRenderMesh { get { return new MeshingParameters(); } } }

    public class PolylineCurve : GeometryBase
    {
        private readonly List<Point3d> pts;
        public PolylineCurve(IEnumerable<Point3d> points) { pts = points.ToList(); }
        public int PointCount { get { return pts.Count; } }
        public Point3d Point(int i) { return pts[i]; }
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        // Un quadrilatère compte comme deux triangles (un triangle répète C en D).
        internal IEnumerable<int[]> Triangles()
        {
            yield return new[] { A, B, C };
            if (C != D) yield return new[] { A, C, D };
        }
    }

    public class Mesh : GeometryBase
    {
        public readonly MeshVertexList Vertices = new MeshVertexList();
        public readonly MeshFaceList Faces = new MeshFaceList();
        public readonly MeshVertexNormalList Normals;
        public Mesh() { Vertices.Owner = this; Normals = new MeshVertexNormalList(this); }

        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters mp) { return null; }
        public static Mesh CreateFromSubD(SubD subd, int density) { return null; }

        /// <summary>
        /// The accurate flag is ignored, and a mesh with no vertices makes Min throw rather than
        /// giving an invalid box as RhinoCommon does.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate)
        {
            var v = Vertices.Points;
            return new BoundingBox
            {
                Min = new Point3d(v.Min(p => p.X), v.Min(p => p.Y), v.Min(p => p.Z)),
                Max = new Point3d(v.Max(p => p.X), v.Max(p => p.Y), v.Max(p => p.Z))
            };
        }

        /// <summary>
        /// Only vertex positions move; any computed normals stay as they were, whereas
        /// RhinoCommon's Mesh.Transform also transforms vertex normals.
        /// </summary>
        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices.Points[i] = xform.Apply(Vertices.Points[i]);
            return true;
        }

        /// <summary>
        /// Only vertices and faces are appended; unlike RhinoCommon, vertex normals of the appended
        /// meshes are not carried over.
        /// </summary>
        public void Append(IEnumerable<Mesh> others)
        {
            foreach (var o in others.ToList())
            {
                int b = Vertices.Count;
                Vertices.AddVertices(o.Vertices.Points);
                Faces.AddFaces(o.Faces.List.Select(f => new MeshFace(f.A + b, f.B + b, f.C + b, f.D + b)));
            }
        }

        // Retire les sommets qu'aucune face n'utilise et renumérote les faces.
        public bool Compact()
        {
            var used = Faces.List.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().OrderBy(i => i).ToList();
            var map = new Dictionary<int, int>();
            foreach (var i in used) map[i] = map.Count;
            Vertices.Points = used.Select(i => Vertices.Points[i]).ToList();
            Faces.Remap(i => map[i]);
            if (Normals.Count > 0) Normals.ComputeNormals();
            return true;
        }
    }

    public class MeshVertexList
    {
        internal List<Point3d> Points = new List<Point3d>();
        internal Mesh Owner;
        public int Count { get { return Points.Count; } }
        public void AddVertices(IEnumerable<Point3d> pts) { Points.AddRange(pts); }

        // Fusionne les sommets de même position et renvoie les faces vers le sommet gardé.
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            var keep = new Dictionary<(double, double, double), int>();
            var map = new int[Points.Count];
            var pts = new List<Point3d>();
            for (int i = 0; i < Points.Count; i++)
            {
                int j;
                if (!keep.TryGetValue(Points[i].Key, out j)) { keep[Points[i].Key] = j = pts.Count; pts.Add(Points[i]); }
                map[i] = j;
            }
            bool changed = pts.Count < Points.Count;
            Points = pts;
            Owner.Faces.Remap(i => map[i]);
            return changed;
        }
    }

    public class MeshFaceList
    {
        internal List<MeshFace> List = new List<MeshFace>();
        public int Count { get { return List.Count; } }
        public void AddFaces(IEnumerable<MeshFace> faces) { List.AddRange(faces); }
        internal void Remap(Func<int, int> f)
        {
            List = List.Select(x => new MeshFace(f(x.A), f(x.B), f(x.C), f(x.D))).ToList();
        }
    }

    /// <summary>Normales aux sommets : somme des normales des faces voisines, normalisée.</summary>
    public class MeshVertexNormalList
    {
        private readonly Mesh mesh;
        private List<Vector3d> normals = new List<Vector3d>();
        internal MeshVertexNormalList(Mesh m) { mesh = m; }
        public int Count { get { return normals.Count; } }
        public bool ComputeNormals()
        {
            var v = mesh.Vertices.Points;
            var n = new double[v.Count, 3];
            foreach (var t in mesh.Faces.List.SelectMany(f => f.Triangles()))
            {
                Point3d a = v[t[0]], b = v[t[1]], c = v[t[2]];
                double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, wx = c.X - a.X, wy = c.Y - a.Y, wz = c.Z - a.Z;
                var fn = new[] { uy * wz - uz * wy, uz * wx - ux * wz, ux * wy - uy * wx };
                foreach (var i in t) for (int k = 0; k < 3; k++) n[i, k] += fn[k];
            }
            normals = new List<Vector3d>();
            for (int i = 0; i < v.Count; i++)
            {
                double l = Math.Sqrt(n[i, 0] * n[i, 0] + n[i, 1] * n[i, 1] + n[i, 2] * n[i, 2]);
                normals.Add(l > 0 ? new Vector3d(n[i, 0] / l, n[i, 1] / l, n[i, 2] / l) : Vector3d.ZAxis);
            }
            return true;
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// Sections d'un maillage par un plan : chaque triangle coupé donne un segment, les segments
        /// sont joints bout à bout ; une boucle fermée se termine par la répétition de son premier point.
        /// </summary>
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            var v = mesh.Vertices.Points;
            var d = v.Select(plane.Distance).ToList();
            // Point de coupe d'une arête, calculé dans le même sens depuis les deux triangles voisins.
            Func<int, int, Point3d> cut = (i, j) =>
            {
                if (i > j) { int k = i; i = j; j = k; }
                double t = d[i] / (d[i] - d[j]);
                return new Point3d(v[i].X + (v[j].X - v[i].X) * t, v[i].Y + (v[j].Y - v[i].Y) * t, v[i].Z + (v[j].Z - v[i].Z) * t);
            };
            var segs = new List<Point3d[]>();
            foreach (var t in mesh.Faces.List.SelectMany(f => f.Triangles()))
            {
                var pts = new List<Point3d>();
                for (int e = 0; e < 3; e++)
                {
                    int i = t[e], j = t[(e + 1) % 3];
                    if ((d[i] >= 0) != (d[j] >= 0)) pts.Add(cut(i, j));
                }
                if (pts.Count == 2 && !pts[0].Key.Equals(pts[1].Key)) segs.Add(pts.ToArray());
            }
            var at = new Dictionary<(double, double, double), List<int>>();
            for (int s = 0; s < segs.Count; s++)
                foreach (var p in segs[s])
                {
                    if (!at.ContainsKey(p.Key)) at[p.Key] = new List<int>();
                    at[p.Key].Add(s);
                }
            var used = new bool[segs.Count];
            var res = new List<Polyline>();
            for (int s = 0; s < segs.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var line = new List<Point3d>(segs[s]);
                // Prolonge par la queue, puis retourne la chaîne et prolonge par l'autre bout.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (;;)
                    {
                        var end = line[line.Count - 1];
                        var free = at[end.Key].Where(i => !used[i]).ToList();
                        if (free.Count == 0) break;
                        used[free[0]] = true;
                        var seg = segs[free[0]];
                        line.Add(seg[0].Key.Equals(end.Key) ? seg[1] : seg[0]);
                    }
                    if (line[0].Key.Equals(line[line.Count - 1].Key)) break;
                    line.Reverse();
                }
                res.Add(new Polyline(line));
            }
            return res.ToArray();
        }
    }
}
