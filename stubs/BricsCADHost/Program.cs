// Stand-in for BricsCAD as host: it opens a drawing file, makes it the active document with every
// entity picked, runs one typed command of the plug-in as BricsCAD does, and prints the LINEs that
// the command added. BricsCAD itself is not rebuilt.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace BricsCADHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: BricsCADHost DRAWING COMMAND");
                return 2;
            }

            Database db = new Database();
            Document doc = new Document(db);
            string error;
            if (!ReadDrawing(args[0], db, doc, out error))
            {
                Console.Error.WriteLine(error);
                return 1;
            }

            MethodInfo command = FindCommand(Assembly.Load(new AssemblyName("StraightSkeletonBricsCAD")), args[1]);
            if (command == null)
            {
                Console.Error.WriteLine("Unknown command: " + args[1]);
                return 1;
            }

            // Every entity of the file is picked, and the command only appends, so what it added
            // follows the picked ones.
            int existing = doc.Editor.PickedObjects.Count;
            Application.DocumentManager.MdiActiveDocument = doc;
            command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
            Console.WriteLine();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                int index = 0;
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                {
                    Line line = tr.GetObject(id, OpenMode.ForRead) as Line;
                    if (index++ >= existing && line != null)
                        Console.WriteLine("LINE " + Format(line.StartPoint) + " " + Format(line.EndPoint));
                }
            }
            return 0;
        }

        /// <summary>
        /// Adds the file's entities to model space and picks them in file order. Blank lines and
        /// lines starting with # are skipped.
        /// </summary>
        private static bool ReadDrawing(string path, Database db, Document doc, out string error)
        {
            error = null;
            string[] fileLines;
            try { fileLines = File.ReadAllLines(path); }
            catch (System.Exception ex)
            {
                error = "Cannot open drawing " + path + ": " + ex.Message;
                return false;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                for (int n = 0; n < fileLines.Length; n++)
                {
                    string text = fileLines[n].Trim();
                    if (text.Length == 0 || text.StartsWith("#")) continue;
                    Entity entity = ReadEntity(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                    if (entity == null)
                    {
                        error = path + " line " + (n + 1) + ": cannot read \"" + text + "\"";
                        return false;
                    }
                    space.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                    doc.Editor.PickedObjects.Add(entity.ObjectId);
                }
                tr.Commit();
            }
            return true;
        }

        /// <summary>
        /// LWPOLYLINE CLOSED|OPEN [ELEVATION=e] [NORMAL=x,y,z] x,y[,bulge] ... or LINE x,y,z x,y,z;
        /// null when the words do not fit either.
        /// </summary>
        private static Entity ReadEntity(string[] words)
        {
            double[] a, b;
            if (words[0] == "LINE")
            {
                if (words.Length != 3 || !ReadNumbers(words[1], 3, 3, out a) || !ReadNumbers(words[2], 3, 3, out b)) return null;
                return new Line(new Point3d(a[0], a[1], a[2]), new Point3d(b[0], b[1], b[2]));
            }
            if (words[0] != "LWPOLYLINE" || words.Length < 2 || (words[1] != "CLOSED" && words[1] != "OPEN")) return null;

            Polyline polyline = new Polyline();
            polyline.Closed = words[1] == "CLOSED";
            int i = 2;
            if (i < words.Length && words[i].StartsWith("ELEVATION="))
            {
                if (!ReadNumbers(words[i++].Substring(10), 1, 1, out a)) return null;
                polyline.Elevation = a[0];
            }
            if (i < words.Length && words[i].StartsWith("NORMAL="))
            {
                if (!ReadNumbers(words[i++].Substring(7), 3, 3, out a)) return null;
                polyline.Normal = new Vector3d(a[0], a[1], a[2]);
            }
            for (; i < words.Length; i++)
            {
                if (!ReadNumbers(words[i], 2, 3, out a)) return null;
                polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(a[0], a[1]), a.Length == 3 ? a[2] : 0.0, 0.0, 0.0);
            }
            return polyline;
        }

        /// <summary>
        /// Comma-separated numbers in the invariant culture, between min and max of them.
        /// </summary>
        private static bool ReadNumbers(string text, int min, int max, out double[] values)
        {
            string[] parts = text.Split(',');
            values = new double[parts.Length];
            if (parts.Length < min || parts.Length > max) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            return true;
        }

        /// <summary>
        /// The public method whose [CommandMethod] name is the typed command, ignoring case.
        /// </summary>
        private static MethodInfo FindCommand(Assembly plugin, string name)
        {
            foreach (Type type in plugin.GetExportedTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                {
                    CommandMethodAttribute attribute = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (attribute != null && string.Equals(attribute.GlobalName, name, StringComparison.OrdinalIgnoreCase)) return method;
                }
            return null;
        }

        private static string Format(Point3d p)
        {
            // Fixed-point, never an exponent; adding 0.0 turns a rounded -0 into 0.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.######},{1:0.######},{2:0.######}", Math.Round(p.X, 6) + 0.0, Math.Round(p.Y, 6) + 0.0, Math.Round(p.Z, 6) + 0.0);
        }
    }
}
