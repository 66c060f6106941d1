using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace MorphoPath.Example
{
    // La part du canevas : crée les sept composants, tire les fils comme l'utilisateur, pose les
    // valeurs tapées sur les entrées et résout dans l'ordre des fils.
    public sealed class Canvas
    {
        public readonly MachineComponent Machine = new MachineComponent();
        public readonly PatternComponent Pattern = new PatternComponent();
        public readonly SlicerComponent Slicer = new SlicerComponent();
        public readonly ToolpathComponent Toolpath = new ToolpathComponent();
        public readonly DeconstructComponent Deconstruct = new DeconstructComponent();
        public readonly GcodeComponent Gcode = new GcodeComponent();
        public readonly StlComponent Stl = new StlComponent();
        public readonly GH_Component[] All;

        public Canvas(Mesh mesh)
        {
            All = new GH_Component[] { Machine, Pattern, Slicer, Toolpath, Deconstruct, Gcode, Stl };
            Input(Slicer, "Machine").AddSource(Output(Machine, "Mc"));
            Input(Toolpath, "Layers").AddSource(Output(Slicer, "L"));
            Input(Toolpath, "Pattern").AddSource(Output(Pattern, "Pt"));
            foreach (var c in All.Skip(4)) Input(c, "Toolpaths").AddSource(Output(Toolpath, "TP"));
            // Un maillage référencé depuis le document Rhino arrive ainsi sur l'entrée Geometry.
            if (mesh != null) Input(Slicer, "Geometry").SetPersistentData(new GH_Mesh(mesh));
        }

        /// <summary>Pose la valeur sur chaque entrée de ce nom ; faux quand aucune ne le porte.</summary>
        public bool Set(string name, object value)
        {
            var inputs = All.SelectMany(c => c.Params.Input).Where(p => p.Name == name).ToList();
            foreach (var p in inputs) p.SetPersistentData(value);
            return inputs.Count > 0;
        }

        public void Solve() { foreach (var c in All) c.ComputeData(); }

        public static GH_Param Input(GH_Component c, string name) { return c.Params.Input.First(p => p.Name == name); }
        public static GH_Param Output(GH_Component c, string nick) { return c.Params.Output.First(p => p.NickName == nick); }
        public static List<object> Data(GH_Component c, string nick) { return Output(c, nick).VolatileData.AllData(); }
    }
}
