// Stand-in for Grasshopper, Rhino's visual programming host, which no registry serves and which
// can't run here. Only the members that MorphoPath, example/ and tests/ call: a component registers
// its params when constructed, params are wired with AddSource, and ComputeData collects the inputs
// and solves once, as the canvas does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper
{
    /// <summary>Arbre de données : une liste d'éléments par chemin, dans l'ordre d'ajout.</summary>
    public class DataTree<T>
    {
        private readonly List<GH_Path> paths = new List<GH_Path>();
        private readonly List<List<T>> branches = new List<List<T>>();
        private readonly Dictionary<string, int> index = new Dictionary<string, int>();

        public int BranchCount { get { return paths.Count; } }
        public IList<GH_Path> Paths { get { return paths; } }
        public List<T> Branch(int i) { return branches[i]; }
        public List<T> AllData() { return branches.SelectMany(b => b).ToList(); }
        public void Add(T item, GH_Path path) { Get(path).Add(item); }
        public void AddRange(IEnumerable<T> items, GH_Path path) { Get(path).AddRange(items); }

        private List<T> Get(GH_Path path)
        {
            int i;
            if (!index.TryGetValue(path.ToString(), out i))
            {
                index[path.ToString()] = i = paths.Count;
                paths.Add(path);
                branches.Add(new List<T>());
            }
            return branches[i];
        }
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        private readonly int[] indices;
        public GH_Path(params int[] indices) { this.indices = indices; }
        public override string ToString() { return "{" + string.Join(";", indices) + "}"; }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo { object ScriptVariable(); }
    public interface IGH_GeometricGoo : IGH_Goo { }

    public class GH_ObjectWrapper : IGH_Goo
    {
        public object Value;
        public GH_ObjectWrapper(object value) { Value = value; }
        public object ScriptVariable() { return Value; }
    }

    /// <summary>Un maillage tel qu'il arrive du document Rhino sur une entrée Geometry.</summary>
    public class GH_Mesh : IGH_GeometricGoo
    {
        public Mesh Value;
        public GH_Mesh(Mesh mesh) { Value = mesh; }
        public object ScriptVariable() { return Value; }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name { get { return null; } }
        public virtual string Description { get { return null; } }
        public virtual Guid Id { get { return Guid.Empty; } }
        public virtual string AuthorName { get { return null; } }
        public virtual string AuthorContact { get { return null; } }
        public virtual string Version { get { return null; } }
        public virtual Bitmap Icon { get { return null; } }
    }

    public static class GH_Convert
    {
        public static GeometryBase ToGeometryBase(object data)
        {
            var goo = data as IGH_Goo;
            return (goo != null ? goo.ScriptVariable() : data) as GeometryBase;
        }
    }

    public class GH_Param
    {
        public string Name, NickName, Description;
        public GH_ParamAccess Access;
        public bool Optional;
        public readonly List<GH_Param> Sources = new List<GH_Param>(), Recipients = new List<GH_Param>();
        /// <summary>Ce que la dernière solution a posé sur la sortie.</summary>
        public DataTree<object> VolatileData = new DataTree<object>();
        private object persistent;

        /// <summary>La valeur tapée sur le canevas, prise quand aucune source n'est branchée.</summary>
        public void SetPersistentData(object value) { persistent = value; }
        public void AddSource(GH_Param source) { Sources.Add(source); source.Recipients.Add(this); }

        internal List<object> Collect()
        {
            // Sources are flattened into one list, losing their paths, and persistent data is
            // ignored as soon as any wire exists; Grasshopper keeps the branch structure of
            // incoming data.
            if (Sources.Count > 0) return Sources.SelectMany(s => s.VolatileData.AllData()).ToList();
            return persistent == null ? new List<object>() : new List<object> { persistent };
        }
    }

    public class GH_ComponentParamServer
    {
        public readonly List<GH_Param> Input = new List<GH_Param>(), Output = new List<GH_Param>();
    }

    public abstract class GH_ParamManager
    {
        private readonly List<GH_Param> list;
        internal GH_ParamManager(List<GH_Param> list) { this.list = list; }
        public GH_Param this[int i] { get { return list[i]; } }

        private int Add(string name, string nick, string desc, GH_ParamAccess access, object value = null)
        {
            list.Add(new GH_Param { Name = name, NickName = nick, Description = desc, Access = access });
            list[list.Count - 1].SetPersistentData(value);
            return list.Count - 1;
        }
        public int AddGenericParameter(string n, string nick, string d, GH_ParamAccess a) { return Add(n, nick, d, a); }
        public int AddGeometryParameter(string n, string nick, string d, GH_ParamAccess a) { return Add(n, nick, d, a); }
        public int AddCurveParameter(string n, string nick, string d, GH_ParamAccess a) { return Add(n, nick, d, a); }
        public int AddPointParameter(string n, string nick, string d, GH_ParamAccess a) { return Add(n, nick, d, a); }
        public int AddMeshParameter(string n, string nick, string d, GH_ParamAccess a) { return Add(n, nick, d, a); }
        public int AddTextParameter(string n, string nick, string d, GH_ParamAccess a, string value = null) { return Add(n, nick, d, a, value); }
        public int AddNumberParameter(string n, string nick, string d, GH_ParamAccess a, double? value = null) { return Add(n, nick, d, a, value); }
        public int AddIntegerParameter(string n, string nick, string d, GH_ParamAccess a, int? value = null) { return Add(n, nick, d, a, value); }
        public int AddBooleanParameter(string n, string nick, string d, GH_ParamAccess a, bool? value = null) { return Add(n, nick, d, a, value); }
    }

    public class GH_InputParamManager : GH_ParamManager { internal GH_InputParamManager(List<GH_Param> l) : base(l) { } }
    public class GH_OutputParamManager : GH_ParamManager { internal GH_OutputParamManager(List<GH_Param> l) : base(l) { } }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree<T>(int index, DataTree<T> tree);
    }

    public abstract class GH_Component
    {
        public readonly string Name, NickName, Description, Category, SubCategory;
        public string Message;
        public readonly GH_ComponentParamServer Params = new GH_ComponentParamServer();
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon { get { return null; } }
        public Bitmap Icon_24x24 { get { return Icon; } }
        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            return messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        /// <summary>Collecte les entrées puis résout une fois, comme le canevas.</summary>
        public void ComputeData()
        {
            messages.Clear();
            foreach (var o in Params.Output) o.VolatileData = new DataTree<object>();
            var inputs = Params.Input.Select(p => p.Collect()).ToList();
            bool missing = false;
            for (int i = 0; i < inputs.Count; i++)
                if (inputs[i].Count == 0 && !Params.Input[i].Optional)
                {
                    missing = true;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + Params.Input[i].NickName + " failed to collect data");
                }
            if (missing) return;
            // This always solves exactly once per ComputeData, and GetData reads only each input's
            // first item; Grasshopper itself runs SolveInstance once per item or branch when an
            // input carries more data than its access takes in one go.
            try { SolveInstance(new DataAccess(this, inputs)); }
            catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + e.Message); }
        }

        private sealed class DataAccess : IGH_DataAccess
        {
            private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
            private readonly GH_Component owner;
            private readonly List<List<object>> inputs;
            public DataAccess(GH_Component c, List<List<object>> i) { owner = c; inputs = i; }

            public bool GetData<T>(int index, ref T destination)
            {
                T v;
                if (inputs[index].Count == 0 || !Cast(inputs[index][0], out v)) return false;
                destination = v;
                return true;
            }
            public bool GetDataList<T>(int index, List<T> list)
            {
                T v;
                foreach (var o in inputs[index]) if (Cast(o, out v)) list.Add(v);
                return inputs[index].Count > 0;
            }
            public bool SetData(int index, object data)
            {
                if (data != null) owner.Params.Output[index].VolatileData.Add(data, new GH_Path(0));
                return true;
            }
            public bool SetDataList(int index, IEnumerable data)
            {
                owner.Params.Output[index].VolatileData.AddRange(data.Cast<object>(), new GH_Path(0));
                return true;
            }
            public bool SetDataTree<T>(int index, DataTree<T> tree)
            {
                for (int i = 0; i < tree.BranchCount; i++)
                    owner.Params.Output[index].VolatileData.AddRange(tree.Branch(i).Cast<object>(), tree.Paths[i]);
                return true;
            }

            // Texte, nombres, entiers et booléens se convertissent entre eux, en culture invariante.
            private bool Cast<T>(object o, out T value)
            {
                value = default(T);
                if (o is T) { value = (T)o; return true; }
                object r = null;
                try
                {
                    bool b;
                    if (typeof(T) == typeof(string)) r = Convert.ToString(o, IC);
                    else if (typeof(T) == typeof(double)) r = Num(o);
                    else if (typeof(T) == typeof(int)) r = (int)Math.Round(Num(o));
                    else if (typeof(T) == typeof(bool)) r = o is string && bool.TryParse(((string)o).Trim(), out b) ? b : Num(o) != 0;
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
                if (r == null)
                {
                    owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + o.GetType().Name + " to " + typeof(T).Name);
                    return false;
                }
                value = (T)r;
                return true;
            }

            private static double Num(object o)
            {
                return o is string ? double.Parse((string)o, NumberStyles.Float, IC) : Convert.ToDouble(o, IC);
            }
        }
    }
}
