/*
 * Builds FDM print settings and slices a closed volume into planar layer contours for Grasshopper.
 * The Pattern and Machine components check their inputs and put a settings object, which holds a
 * Params instance, inside a GH_ObjectWrapper. The Slicer reads the machine settings back through
 * Get, merges the input geometry into one mesh and can scale it. It then cuts the mesh into layers
 * whose contours are shifted so the bounding-box centre lands on the bed centre. Input errors go
 * through Fail, and the solve then returns without setting any output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace MorphoPath
{
  public class MorphoPathInfo : GH_AssemblyInfo
  {
    public override string Name { get { return "MorphoPath"; } }
    public override string Description { get { return "Trajectoires FDM expressives : la trajectoire d'impression est le design. Parois ondulées, tressées ou tissées, remplissages TPMS et génératifs, couches non planes, double extrusion T0/T1, export G-code et STL du cordon."; } }
    /// <summary>
    /// This GUID is how Grasshopper identifies the assembly, so changing it makes the plugin count
    /// as a different assembly.
    /// </summary>
    public override Guid Id { get { return new Guid("6f1d2a0e-3b8c-4c55-9a43-2e7d9b1c5a10"); } }
    public override string AuthorName { get { return "TorneLin inc."; } }
    public override string AuthorContact { get { return "https://tornelin.example"; } }
    public override string Version { get { return "1.2.0"; } }
    public override System.Drawing.Bitmap Icon { get { return Icons.Assembly; } }
  }

  /// <summary>Réglages de motif, produits par MorphoPath Pattern.</summary>
  public sealed class PatternSettings
  {
    /// <summary>
    /// Each settings object gets its own Params. The Pattern component fills only the pattern
    /// fields and the Machine component only the machine fields, so every other field keeps
    /// whatever Params starts it with.
    /// </summary>
    public Params P = new Params();
    public override string ToString() { return "MorphoPath Pattern [" + P.Wall + " | " + P.Fill + "]"; }
  }

  /// <summary>Réglages machine, produits par MorphoPath Machine.</summary>
  public sealed class MachineSettings
  {
    public Params P = new Params();
    public override string ToString() { return "MorphoPath Machine [couche " + P.LayerH + " mm, cordon " + P.LineW + " mm, filament " + P.Filament + " mm, " + P.Tools + "]"; }
  }

  /// <summary>Couches tranchées, produites par MorphoPath Slicer.</summary>
  public sealed class LayerSet
  {
    /// <summary>
    /// Layers are listed bottom-up in slicing order. Machine holds the settings used to slice them,
    /// including the default settings when no Machine input was connected.
    /// </summary>
    public List<Layer> Layers;
    public MachineSettings Machine;
    public override string ToString() { return "MorphoPath Layers [" + Layers.Count + " couches]"; }
  }

  /// <summary>Trajectoires MorphoPath, produites par MorphoPath Toolpaths.</summary>
  public sealed class PathSet
  {
    public List<ToolPath> Paths;
    public Params P;
    public override string ToString() { return "MorphoPath Toolpaths [" + Paths.Count + " trajectoires, " + P.Wall + " | " + P.Fill + "]"; }
  }

  /// <summary>
  /// Puts every derived component in the "MorphoPath" category, with the given subcategory as its
  /// panel.
  /// </summary>
  public abstract class MPComponent : GH_Component
  {
    protected MPComponent(string name, string nick, string desc, string sub)
      : base(name, nick, desc, "MorphoPath", sub) { }

    /// <summary>
    /// Reads input i as a plain object and returns it as T. A Goo value is first replaced by its
    /// ScriptVariable, and a wrapper by its Value. The result is null when the input is absent or
    /// holds another type, so callers supply a default with ??.
    /// </summary>
    protected static T Get<T>(IGH_DataAccess DA, int i) where T : class
    {
      object o = null;
      if (!DA.GetData(i, ref o)) return null;
      IGH_Goo goo = o as IGH_Goo;
      // Wrappers are left for the next step, which takes their Value directly.
      if (goo != null && !(o is GH_ObjectWrapper)) o = goo.ScriptVariable();
      GH_ObjectWrapper w = o as GH_ObjectWrapper;
      if (w != null) o = w.Value;
      return o as T;
    }

    /// <summary>
    /// Adds an error to the component. The false result lets a bool method return it directly, but
    /// the void SolveInstance callers still need their own return afterwards.
    /// </summary>
    protected bool Fail(string msg)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
      return false;
    }
  }

  /// <summary>MorphoPath Pattern : famille + réglages du motif.</summary>
  public class PatternComponent : MPComponent
  {
    public PatternComponent()
      : base("MorphoPath Pattern", "Pattern",
             "Familles de trajectoire ('+' superpose, '/' alterne couche par couche).\n" +
             "Wall : none zigzag sine saw square wave oscillate weave braid random\n" +
             "Fill : none diagonal crosshatch weave spiral radial phyllo cellular gyroid schwarz diamond flow random",
             "1 | Setup") { }

    public override Guid ComponentGuid { get { return new Guid("c1a0f3d2-1111-4a2b-9c01-6d7e8f901a01"); } }
    protected override System.Drawing.Bitmap Icon { get { return Icons.Pattern; } }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddTextParameter("Wall", "W", "Famille de paroi : none zigzag sine saw square wave oscillate weave braid random. '+' superpose (sine+random), '/' alterne par couche (sine/zigzag)", GH_ParamAccess.item, "sine");
      p.AddTextParameter("Fill", "F", "Famille de remplissage : none diagonal crosshatch weave spiral radial phyllo cellular gyroid schwarz diamond flow random. Mêmes règles '+' et '/'", GH_ParamAccess.item, "none");
      p.AddNumberParameter("Amplitude", "A", "Amplitude des ondulations de paroi, de part et d'autre du contour (mm)", GH_ParamAccess.item, 1.2);
      p.AddNumberParameter("Period", "λ", "Longueur d'onde le long de la paroi (mm, > 0). Arrondie pour que la boucle se referme", GH_ParamAccess.item, 6.0);
      p.AddNumberParameter("Rise", "Rz", "Hauteur d'un cycle de phase en Z (mm, non nul) : wave, braid, oscillate, random, flow", GH_ParamAccess.item, 8.0);
      p.AddIntegerParameter("Strands", "N", "Nombre de brins de la tresse (braid, >= 1)", GH_ParamAccess.item, 3);
      p.AddIntegerParameter("Rows", "Rw", "Nombre de couches par rang (weave de paroi) et par bande (Tools = bands), >= 1", GH_ParamAccess.item, 4);
      p.AddNumberParameter("Spacing", "Sp", "Écart entre lignes de remplissage (mm, >= la moitié de la largeur de cordon)", GH_ParamAccess.item, 3.0);
      p.AddNumberParameter("Angle", "θ", "Angle des lignes diagonal / crosshatch / weave / random (degrés), alterné +/- d'une couche à l'autre", GH_ParamAccess.item, 45.0);
      p.AddNumberParameter("Rotation", "Δθ", "Rotation ajoutée à chaque couche (degrés). Ex. 5.3 donne un moiré", GH_ParamAccess.item, 0.0);
      p.AddNumberParameter("Cell", "C", "Taille de cellule (mm, >= 1) : cellular, radial, gyroid, schwarz, diamond, flow", GH_ParamAccess.item, 6.0);
      p.AddNumberParameter("CrossHeight", "Ch", "Montée du fil au croisement du tissage (fill weave, mm)", GH_ParamAccess.item, 0.3);
      p.AddNumberParameter("ZAmplitude", "Za", "Amplitude des couches non planes (mm). 0 = couches planes. Montée progressive sur les 10 premières couches", GH_ParamAccess.item, 0.0);
      p.AddNumberParameter("ZWavelength", "Zl", "Longueur d'onde des couches non planes (mm, non nulle)", GH_ParamAccess.item, 40.0);
      p.AddNumberParameter("WidthVariation", "Wv", "Largeur active, 0 à 1 : cordon plus large aux crêtes de la paroi, plus fin aux creux (minimum 40 %)", GH_ParamAccess.item, 0.0);
      p.AddIntegerParameter("Seed", "S", "Graine des motifs aléatoires (random, flow) : même graine, même résultat", GH_ParamAccess.item, 1);
      p.AddBooleanParameter("Vase", "V", "Spirale continue en Z, sans remplissage, pour les couches à un seul contour", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddGenericParameter("Pattern", "Pt", "Réglages de motif MorphoPath", GH_ParamAccess.item);
    }

    /// <summary>
    /// Inputs are read with i++ in the exact order RegisterInputParams adds them, so an input added
    /// there must go in the same position here, or every later field reads the wrong slot.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      PatternSettings ps = new PatternSettings();
      Params P = ps.P;
      int i = 0;
      DA.GetData(i++, ref P.Wall);
      DA.GetData(i++, ref P.Fill);
      DA.GetData(i++, ref P.Amp);
      DA.GetData(i++, ref P.Period);
      DA.GetData(i++, ref P.Rise);
      DA.GetData(i++, ref P.Strands);
      DA.GetData(i++, ref P.Rows);
      DA.GetData(i++, ref P.Spacing);
      DA.GetData(i++, ref P.Angle);
      DA.GetData(i++, ref P.Rot);
      DA.GetData(i++, ref P.Cell);
      DA.GetData(i++, ref P.CrossH);
      DA.GetData(i++, ref P.Zamp);
      DA.GetData(i++, ref P.Zlen);
      DA.GetData(i++, ref P.Wvar);
      DA.GetData(i++, ref P.Seed);
      DA.GetData(i++, ref P.Vase);

      // The parsed results are discarded; these calls only check the Wall and Fill text. Parse
      // reports a bad family with an ArgumentException, whose message becomes the component error.
      try { Engine.Parse(P.Wall, Engine.Walls); Engine.Parse(P.Fill, Engine.Fills); }
      catch (ArgumentException e) { Fail(e.Message); return; }

      // The negated comparisons also reject NaN, since any comparison with NaN is false. For
      // example, Period = NaN fails, and so does Cell = 0.5. Rise and ZWavelength only have to be
      // non-zero, so negative values pass.
      if (!(P.Period > 0) || !(P.Spacing > 0) || !(P.Cell >= 1) || P.Rise == 0 || P.Zlen == 0 || P.Rows < 1 || P.Strands < 1)
      { Fail("Period, Spacing > 0 ; Cell >= 1 mm ; Rise, ZWavelength non nuls ; Rows, Strands >= 1"); return; }
      // An out-of-range WidthVariation gives only a remark; the settings are still output.
      if (P.Wvar < 0 || P.Wvar > 1) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "WidthVariation est prévu entre 0 et 1");

      Message = P.Wall + " | " + P.Fill;
      // The settings travel as a wrapped plain object through a generic parameter, and Get unwraps
      // them downstream.
      DA.SetData(0, new GH_ObjectWrapper(ps));
    }
  }

  /// <summary>MorphoPath Machine : réglages d'impression.</summary>
  public class MachineComponent : MPComponent
  {
    public MachineComponent()
      : base("MorphoPath Machine", "Machine",
             "Imprimante FDM double extrusion : couche, cordon, filament, températures, plateau.",
             "1 | Setup") { }

    public override Guid ComponentGuid { get { return new Guid("c1a0f3d2-2222-4a2b-9c01-6d7e8f901a02"); } }
    protected override System.Drawing.Bitmap Icon { get { return Icons.Machine; } }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddNumberParameter("LayerHeight", "H", "Hauteur de couche (mm, > 0)", GH_ParamAccess.item, 0.2);
      p.AddNumberParameter("LineWidth", "W", "Largeur de cordon (mm, > 0), en général 1 à 1,2 fois le diamètre de buse", GH_ParamAccess.item, 0.45);
      p.AddTextParameter("Tools", "T", "Répartition T0/T1 : split (paroi T0, remplissage T1) | bands (alterne tous les Rows couches) | strands (brins pairs/impairs) | single (tout en T0)", GH_ParamAccess.item, "split");
      p.AddNumberParameter("Filament", "Ø", "Diamètre du filament (mm) : 1.75 ou 2.85", GH_ParamAccess.item, 1.75);
      p.AddNumberParameter("Flow", "Fl", "Multiplicateur de débit (1 = 100 %)", GH_ParamAccess.item, 1.0);
      p.AddNumberParameter("Speed", "V", "Vitesse d'impression (mm/s). Première couche à 50 %", GH_ParamAccess.item, 30.0);
      p.AddNumberParameter("CurvatureSlowdown", "k", "Ralentissement en courbe (>= 0) : v = v0 / (1 + k x angle / longueur du segment). 0 = vitesse constante", GH_ParamAccess.item, 1.5);
      p.AddNumberParameter("Retract", "R", "Longueur de rétraction (mm, >= 0), à 40 mm/s", GH_ParamAccess.item, 0.8);
      p.AddNumberParameter("T0Temp", "T0", "Température extrudeur T0 (°C)", GH_ParamAccess.item, 210.0);
      p.AddNumberParameter("T1Temp", "T1", "Température extrudeur T1 (°C)", GH_ParamAccess.item, 210.0);
      p.AddNumberParameter("BedTemp", "Tb", "Température du plateau (°C)", GH_ParamAccess.item, 60.0);
      p.AddNumberParameter("BedCenterX", "Cx", "Centre du plateau X (mm)", GH_ParamAccess.item, 110.0);
      p.AddNumberParameter("BedCenterY", "Cy", "Centre du plateau Y (mm)", GH_ParamAccess.item, 110.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddGenericParameter("Machine", "Mc", "Réglages machine MorphoPath", GH_ParamAccess.item);
    }

    /// <summary>
    /// Reads inputs in registration order, just as the Pattern component does, so the two lists
    /// must stay aligned.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      MachineSettings ms = new MachineSettings();
      Params P = ms.P;
      int i = 0;
      DA.GetData(i++, ref P.LayerH);
      DA.GetData(i++, ref P.LineW);
      DA.GetData(i++, ref P.Tools);
      DA.GetData(i++, ref P.Filament);
      DA.GetData(i++, ref P.Flow);
      DA.GetData(i++, ref P.Speed);
      DA.GetData(i++, ref P.Kcurv);
      DA.GetData(i++, ref P.Retract);
      DA.GetData(i++, ref P.T0Temp);
      DA.GetData(i++, ref P.T1Temp);
      DA.GetData(i++, ref P.BedTemp);
      DA.GetData(i++, ref P.BedCx);
      DA.GetData(i++, ref P.BedCy);

      // Tools is normalised before it is checked and stored: null becomes empty, and " Split "
      // becomes "split". Later readers therefore see the exact lower-case mode name.
      P.Tools = (P.Tools ?? "").Trim().ToLowerInvariant();
      // The normalised text must exactly match one of Engine.ToolModes; the error then lists the
      // accepted modes.
      if (Array.IndexOf(Engine.ToolModes, P.Tools) < 0)
      { Fail("Tools : " + string.Join(" | ", Engine.ToolModes)); return; }
      if (P.LayerH <= 0 || P.LineW <= 0 || P.Filament <= 0 || P.Flow <= 0 || P.Speed <= 0)
      { Fail("LayerHeight, LineWidth, Filament, Flow, Speed doivent être > 0"); return; }
      if (P.Kcurv < 0 || P.Retract < 0)
      { Fail("CurvatureSlowdown et Retract doivent être >= 0"); return; }
      // This is only a warning. With LineWidth 0.45 the limit is 0.36, so a 0.4 mm layer still
      // slices but is flagged.
      if (P.LayerH > 0.8 * P.LineW)
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "LayerHeight dépasse 80 % de LineWidth : adhérence entre couches faible");
      // The break stops after the first out-of-range temperature, so the warning appears only once
      // even when both extruders are out of range.
      foreach (double t in new[] { P.T0Temp, P.T1Temp })
        if (t < 150 || t > 320) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Température d'extrudeur hors 150..320 °C : vérifier T0Temp / T1Temp"); break; }
      if (P.BedTemp < 0 || P.BedTemp > 130)
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Température de plateau hors 0..130 °C");

      Message = P.Filament + " mm | " + P.Tools;
      DA.SetData(0, new GH_ObjectWrapper(ms));
    }
  }

  /// <summary>MorphoPath Slicer : trancheur interne.</summary>
  public class SlicerComponent : MPComponent
  {
    /// <summary>
    /// Upper bound on the estimated layer count. The Slicer refuses to run past it, for example on
    /// a model drawn in the wrong units.
    /// </summary>
    const int MaxLayers = 2000;

    public SlicerComponent()
      : base("MorphoPath Slicer", "Slicer",
             "Sections de l'enveloppe à chaque couche, recentrées sur le plateau. Ce n'est que le support des motifs.",
             "2 | Slice") { }

    public override Guid ComponentGuid { get { return new Guid("c1a0f3d2-3333-4a2b-9c01-6d7e8f901a03"); } }
    protected override System.Drawing.Bitmap Icon { get { return Icons.Slicer; } }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddGeometryParameter("Geometry", "G", "Brep, Mesh, SubD ou Extrusion fermé : enveloppe à réinterpréter", GH_ParamAccess.list);
      p.AddGenericParameter("Machine", "Mc", "Réglages machine (défaut : 0.2 mm, plateau 110/110)", GH_ParamAccess.item);
      p.AddNumberParameter("Height", "H", "Hauteur imprimée (mm) : l'objet est mis à l'échelle uniformément. 0 = taille réelle", GH_ParamAccess.item, 0.0);
      // Without a Machine input, the Slicer uses a new MachineSettings and therefore the Params
      // defaults.
      p[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddGenericParameter("Layers", "L", "Couches MorphoPath", GH_ParamAccess.item);
      p.AddCurveParameter("Sections", "S", "Contours de chaque couche (position plateau)", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      List<IGH_GeometricGoo> geo = new List<IGH_GeometricGoo>();
      // An empty or unreadable geometry list ends the solve silently, with no error and no output.
      if (!DA.GetDataList(0, geo) || geo.Count == 0) return;
      MachineSettings ms = Get<MachineSettings>(DA, 1) ?? new MachineSettings();
      double height = 0;
      DA.GetData(2, ref height);

      Mesh mesh = ToMesh(geo);
      if (mesh == null) { Fail("Geometry doit contenir un Brep, un Mesh, une SubD ou une Extrusion"); return; }

      BoundingBox bb = mesh.GetBoundingBox(true);
      // With a Height above zero, the mesh is scaled so its Z extent equals Height. A 40 mm tall
      // object with Height 80 gets factor 2. A flat object with zero Z extent is left unscaled,
      // because the factor would divide by zero.
      if (height > 0)
      {
        // Uniform, about the box minimum: keeps the relative proportions of the volume.
        if (bb.Diagonal.Z > 0) mesh.Transform(Transform.Scale(bb.Min, height / bb.Diagonal.Z));
      }
      // The box is measured again so that the size, the layer estimate and the bed check use the
      // scaled mesh.
      bb = mesh.GetBoundingBox(true);
      // Uses the same truncation as Slice, so the estimate equals the layer count Slice would
      // produce. A 1000 mm tall object at 0.2 mm gives 5000 layers and is refused.
      int est = (int)(bb.Diagonal.Z / ms.P.LayerH + 1e-9);
      string size = bb.Diagonal.X.ToString("F0") + " x " + bb.Diagonal.Y.ToString("F0") + " x " + bb.Diagonal.Z.ToString("F0") + " mm";
      if (est > MaxLayers)
      { Message = size; Fail("Objet de " + size + " = " + est + " couches (max " + MaxLayers + "). Donne une hauteur imprimable à l'entrée Height (ex. 80) ou vérifie les unités du document."); return; }
      // The bed is taken to span twice its centre coordinates. With Cx 110, a 250 mm wide object
      // exceeds the 220 mm width and is flagged, though slicing still goes ahead.
      if (bb.Diagonal.X > 2 * ms.P.BedCx || bb.Diagonal.Y > 2 * ms.P.BedCy)
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "L'objet (" + size + ") dépasse le plateau : réduis Height");

      List<Layer> layers = Slice(mesh, ms.P);
      // All is true on an empty list, so an object shorter than one layer, which gets no layers,
      // also gets this warning.
      if (layers.All(l => l.Polys.Count == 0))
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Aucun contour fermé : la géométrie doit être un volume fermé");

      Message = layers.Count + " couches | " + size;
      DA.SetData(0, new GH_ObjectWrapper(new LayerSet { Layers = layers, Machine = ms }));
      // Slice stores each contour without its repeated end point, so the first point is appended
      // again here to close the curve. It is placed at the layer's Z, in bed coordinates.
      DA.SetDataList(1, layers.SelectMany(l => l.Polys.Select(p =>
        new PolylineCurve(p.Select(q => new Point3d(q.X, q.Y, l.Z)).Concat(new[] { new Point3d(p[0].X, p[0].Y, l.Z) })))));
    }

    /// <summary>
    /// Merges every supported item into one mesh. Extrusions and surfaces are first turned into
    /// Breps. A SubD is meshed at density 3, a Mesh is taken as it is, and a Brep is meshed with
    /// render-quality settings. Null items and other geometry types are skipped without a message.
    /// The result is null when no faces come out, which the caller reports as an error.
    /// </summary>
    static Mesh ToMesh(List<IGH_GeometricGoo> geo)
    {
      var parts = new List<Mesh>();
      foreach (var g in geo)
      {
        if (g == null) continue;
        GeometryBase gb = GH_Convert.ToGeometryBase(g);
        if (gb is Extrusion) gb = ((Extrusion)gb).ToBrep();
        if (gb is Surface) gb = ((Surface)gb).ToBrep();
        SubD sd = gb as SubD;
        if (sd != null) { parts.Add(Mesh.CreateFromSubD(sd, 3)); continue; }
        Mesh mm = gb as Mesh;
        if (mm != null) { parts.Add(mm); continue; }
        Brep b = gb as Brep;
        if (b != null) parts.AddRange(Mesh.CreateFromBrep(b, MeshingParameters.QualityRenderMesh) ?? new Mesh[0]);
      }
      var m = new Mesh();
      m.Append(parts.Where(x => x != null));
      if (m.Faces.Count == 0) return null;
      // Welds coincident vertices coming from the separately meshed pieces, so shared edges join
      // into one connected mesh before it is cut.
      m.Vertices.CombineIdentical(true, true);
      return m;
    }

    /// <summary>
    /// Cuts the mesh with horizontal planes one layer height apart. Each contour is moved by dx and
    /// dy so the bounding-box centre lands on the bed centre, while Z is not shifted. Each layer
    /// records h·(i+1) as its height above the bed, whatever bb.Min.Z is. With h = 0.2, layer 0 is
    /// cut at Min.Z + 0.1 and stored at Z 0.2.
    /// </summary>
    static List<Layer> Slice(Mesh mesh, Params P)
    {
      BoundingBox bb = mesh.GetBoundingBox(true);
      double h = P.LayerH;
      double dx = P.BedCx - bb.Center.X, dy = P.BedCy - bb.Center.Y;
      var layers = new List<Layer>();
      // Truncates, so a partial top layer is dropped: 10.05 mm at 0.2 mm gives 50 layers. Under
      // one layer height gives none, and the all-empty check below then warns. The 1e-9 keeps a
      // whole top layer that the division leaves just under: 9.6 / 0.2 = 47.999... gives 48.
      int n = (int)((bb.Max.Z - bb.Min.Z) / h + 1e-9);
      for (int i = 0; i < n; i++)
      {
        // Cutting at mid-layer height keeps the plane off the flat bottom face at Min.Z and off a
        // flat top face that ends on a layer boundary.
        var plane = new Plane(new Point3d(0, 0, bb.Min.Z + h * (i + 0.5)), Vector3d.ZAxis);
        var polys = new List<List<V2>>();
        foreach (var pl in Rhino.Geometry.Intersect.Intersection.MeshPlane(mesh, plane) ?? new Polyline[0])
        {
          // Only closed sections are kept. The count must be above 3, meaning at least three
          // distinct points plus the repeated closing one. Open sections from a mesh that is not
          // closed are dropped.
          if (pl.IsClosed && pl.Count > 3)
            polys.Add(pl.Take(pl.Count - 1).Select(q => new V2(q.X + dx, q.Y + dy)).ToList());
        }
        // A layer is added even when it has no contours, so the list index still matches the layer
        // number.
        layers.Add(new Layer(h * (i + 1), polys));
      }
      return layers;
    }
  }
}
