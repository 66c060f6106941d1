/*
 * Holds the data types passed between the pipeline stages. Params is a mutable bag of pattern and
 * machine settings; it can make an independent copy of itself and write itself out as a one-line
 * JSON string. Layer pairs a Z height with closed 2D contours made of V2 points. ToolPath tags a
 * run of P4 points (position plus bead width) with an extruder number and a family name. Icons
 * returns a new blank 24 by 24 bitmap on each property read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace MorphoPath
{
    // Réglages communs du motif et de la machine. Champs publics : les composants les lisent par
    // ref. Chaque défaut est celui de l'entrée correspondante de Pattern ou de Machine.
    public sealed class Params
    {
        public string Wall = "sine", Fill = "none", Tools = "split";
        public int Strands = 3, Rows = 4, Seed = 1;
        public bool Vase = false;
        public double Amp = 1.2, Period = 6, Rise = 8, Spacing = 3, Angle = 45, Rot = 0, Cell = 6,
                      CrossH = 0.3, Zamp = 0, Zlen = 40, Wvar = 0;
        public double LayerH = 0.2, LineW = 0.45, Filament = 1.75, Flow = 1, Speed = 30, Kcurv = 1.5,
                      Retract = 0.8, T0Temp = 210, T1Temp = 210, BedTemp = 60, BedCx = 110, BedCy = 110;

        /// <summary>
        /// MemberwiseClone copies the fields one by one; every field is a string or a value type,
        /// so changing a field on the clone leaves the original unchanged.
        /// </summary>
        public Params Clone() { return (Params)MemberwiseClone(); }

        // ADN du design : une ligne de JSON, clés en snake_case, nombres en culture invariante.
        public string Dna()
        {
            var sb = new StringBuilder("{");
            // Separator rule: before the first pair the builder holds only "{" (length 1), so the
            // ", " is skipped for that pair and added before every later one.
            Action<string, string> kv = (k, v) => sb.Append(sb.Length > 1 ? ", " : "").Append('"').Append(k).Append("\": ").Append(v);
            // The "R" round-trip format with the invariant culture keeps full precision and always
            // uses a dot, so 0.45 prints as 0.45 on any locale.
            Func<double, string> num = v => v.ToString("R", CultureInfo.InvariantCulture);
            kv("wall", Str(Wall)); kv("fill", Str(Fill));
            kv("amp", num(Amp)); kv("period", num(Period)); kv("rise", num(Rise));
            // The integer fields go through the double formatter too; Strands = 3 prints as 3,
            // with no decimal part.
            kv("strands", num(Strands)); kv("rows", num(Rows)); kv("spacing", num(Spacing));
            kv("angle", num(Angle)); kv("rot", num(Rot)); kv("cell", num(Cell)); kv("cross_h", num(CrossH));
            kv("zamp", num(Zamp)); kv("zlen", num(Zlen)); kv("wvar", num(Wvar)); kv("seed", num(Seed));
            kv("vase", Vase ? "true" : "false");
            kv("layer_h", num(LayerH)); kv("line_w", num(LineW)); kv("tools", Str(Tools));
            kv("filament", num(Filament)); kv("flow", num(Flow)); kv("speed", num(Speed));
            kv("kcurv", num(Kcurv)); kv("retract", num(Retract));
            kv("t0_temp", num(T0Temp)); kv("t1_temp", num(T1Temp)); kv("bed_temp", num(BedTemp));
            kv("bed_cx", num(BedCx)); kv("bed_cy", num(BedCy));
            return sb.Append('}').ToString();
        }

        private static string Str(string s)
        {
            // A null string becomes the JSON literal null, not the quoted text "null".
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }

    /// <summary>Une couche : hauteur Z et contours fermés (sans répétition du premier point).</summary>
    public sealed class Layer
    {
        public readonly double Z;
        public readonly List<List<V2>> Polys;
        public Layer(double z, List<List<V2>> polys) { Z = z; Polys = polys; }
    }

    public struct V2
    {
        public double X, Y;
        public V2(double x, double y) { X = x; Y = y; }
    }

    public struct V3
    {
        public double X, Y, Z;
        public V3(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>Point de trajectoire : position et largeur de cordon W.</summary>
    public struct P4
    {
        /// <summary>
        /// W is the bead width at this point, so the width can change along a single path.
        /// </summary>
        public double X, Y, Z, W;
        public P4(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    }

    /// <summary>Une trajectoire continue : extrudeur, famille (wall / fill), points.</summary>
    public sealed class ToolPath
    {
        public readonly int Tool;
        public readonly string Kind;
        public readonly List<P4> Pts;
        public ToolPath(int tool, string kind, List<P4> pts) { Tool = tool; Kind = kind; Pts = pts; }
    }

    // Pas encore de dessin : chaque icône est une image vide de 24 x 24.
    internal static class Icons
    {
        public static Bitmap Assembly { get { return Blank(); } }
        public static Bitmap Pattern { get { return Blank(); } }
        public static Bitmap Machine { get { return Blank(); } }
        public static Bitmap Slicer { get { return Blank(); } }
        public static Bitmap Toolpath { get { return Blank(); } }
        public static Bitmap Deconstruct { get { return Blank(); } }
        public static Bitmap Gcode { get { return Blank(); } }
        public static Bitmap Stl { get { return Blank(); } }
        private static Bitmap Blank() { return new Bitmap(24, 24); }
    }
}
