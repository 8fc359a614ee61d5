/*
 * Runs the STRAIGHTSKELETON command end to end against the stubbed host. Each test builds closed
 * polylines, and Run puts them in a new drawing's current space and on the editor's pick list. Run
 * then makes that drawing the active document, captures everything the command prints, and
 * collects the LINE entities it added as normalised text. Tests compare those lines and the
 * printed messages. A refused selection must print its reason and leave no lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Bricscad.ApplicationServices;
using StraightSkeletonBricsCAD;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

// The command reads the active document and writes to standard output, both shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StraightSkeleton.Tests
{
    /// <summary>
    /// Runs STRAIGHTSKELETON as the host does: the polylines are in model space and picked in order,
    /// the drawing is the active document, and the command is called on a new instance.
    /// </summary>
    public class StraightSkeletonCommandTests
    {
        [Fact]
        public void OneClosedBoundaryGivesCornerBisectorsAndRidge()
        {
            List<string> lines;
            // In a 20 by 10 rectangle each corner bisector runs until it meets its neighbour at
            // (5,5) or (15,5), and the ridge joins those two points, giving five lines.
            Run(out lines, Polygon(0, 0, 20, 0, 20, 10, 0, 10));

            string[] expected =
            {
                "(0,0,0)-(5,5,0)", "(0,10,0)-(5,5,0)", "(15,5,0)-(20,0,0)", "(15,5,0)-(20,10,0)", "(5,5,0)-(15,5,0)"
            };
            Assert.Equal(expected, lines);
        }

        [Fact]
        public void BoundaryOutsideTheWorldPlaneIsDrawnInItsOwnPlane()
        {
            // Normal +X puts local X on world Y and local Y on world Z, the plane at world X = 3.
            Polyline boundary = Polygon(0, 0, 20, 0, 20, 10, 0, 10);
            // The expected ridge, local (5,5)-(15,5), lands at world (3,5,5)-(3,15,5), so the
            // result is drawn in the polyline's own plane.
            boundary.Normal = new Vector3d(1, 0, 0);
            boundary.Elevation = 3;
            List<string> lines;
            Run(out lines, boundary);

            Assert.Equal(5, lines.Count);
            Assert.Contains("(3,5,5)-(3,15,5)", lines);
            // Both ends of every line must lie on the plane x = 3, so "(3," appears exactly twice
            // in each line's text.
            Assert.All(lines, l => Assert.Equal(2, l.Split("(3,").Length - 1));
        }

        [Fact]
        public void IslandWithHoleAndIslandInsideTheHoleAreEachSkeletonised()
        {
            // The hole runs the same way as its island, so the command has to turn it.
            List<string> lines;
            // The 0..100 frame around the 20..80 hole is one island, and the 40..60 square inside
            // the hole is the second.
            string output = Run(out lines,
                Polygon(0, 0, 100, 0, 100, 100, 0, 100),
                Polygon(20, 20, 80, 20, 80, 80, 20, 80),
                Polygon(40, 40, 60, 40, 60, 60, 40, 60));

            Assert.Contains("from 2 successful island component(s) and 1 hole(s).", output);
            // The inner island's four half diagonals, and the frame's corner paths.
            Assert.Contains("(40,40,0)-(50,50,0)", lines);
            Assert.Contains("(50,50,0)-(60,60,0)", lines);
            Assert.Contains("(0,0,0)-(10,10,0)", lines);
            Assert.Contains("(10,10,0)-(20,20,0)", lines);
            // (30,30) would sit in the gap between the hole and the inner square, which is empty
            // space and must get no skeleton.
            Assert.DoesNotContain(lines, l => l.Contains("(30,30,0)"));
        }

        [Theory]
        [InlineData("open", "Every selected LWPOLYLINE must be closed.")]
        [InlineData("two vertices", "must have at least three vertices.")]
        [InlineData("arc", "Bulged/arc segments are not supported.")]
        [InlineData("two planes", "All selected polylines must lie in the same plane.")]
        [InlineData("touching", "Selected boundary polylines 1 and 2 intersect or touch.")]
        [InlineData("crossing", "Selected boundary polylines 1 and 2 intersect or touch.")]
        [InlineData("self-crossing", "boundary 1: The boundary must be a simple polygon")]
        [InlineData("zero area", "boundary 1: The boundary has zero or near-zero area.")]
        [InlineData("collinear", "boundary 1: The boundary degenerates to fewer than three different corners.")]
        public void BadSelectionIsRefusedAndNothingIsCreated(string kind, string message)
        {
            Polyline square = Polygon(0, 0, 10, 0, 10, 10, 0, 10);
            Polyline[] picks;
            switch (kind)
            {
                case "open": square.Closed = false; picks = new[] { square }; break;
                case "two vertices": picks = new[] { Polygon(0, 0, 10, 0) }; break;
                case "arc":
                    Polyline arc = Polygon(0, 0, 10, 0, 10, 10);
                    // Index 3 appends a fourth vertex; its bulge of 0.5 turns the closing segment
                    // back to (0,0) into an arc.
                    arc.AddVertexAt(3, new Point2d(0, 10), 0.5, 0, 0);
                    picks = new[] { arc };
                    break;
                case "two planes":
                    Polyline raised = Polygon(20, 0, 30, 0, 30, 10);
                    raised.Elevation = 5;
                    picks = new[] { square, raised };
                    break;
                // The second square shares the edge x = 10, y 0..10, with the first.
                case "touching": picks = new[] { square, Polygon(10, 0, 20, 0, 20, 10, 10, 10) }; break;
                case "crossing": picks = new[] { square, Polygon(5, 5, 15, 5, 15, 15, 5, 15) }; break;
                // Edges (0,0)-(10,10) and (10,0)-(0,20) cross, but the shoelace sum 0 - 100 + 200
                // + 0 = 100 keeps the area nonzero.
                case "self-crossing": picks = new[] { Polygon(0, 0, 10, 10, 10, 0, 0, 20) }; break;
                // This bowtie also crosses itself, but its shoelace sum 0 - 100 + 100 + 0 is zero,
                // and the expected message is the area one.
                case "zero area": picks = new[] { Polygon(0, 0, 10, 10, 10, 0, 0, 10) }; break;
                // Three points on y = 0 also have zero area, yet the expected message is the one
                // about too few different corners.
                default: picks = new[] { Polygon(0, 0, 5, 0, 10, 0) }; break;
            }
            List<string> lines;
            string output = Run(out lines, picks);

            Assert.Contains(message, output);
            Assert.Contains("No entities were created.", output);
            Assert.Empty(lines);
        }

        private static Polyline Polygon(params double[] xy)
        {
            Polyline polyline = new Polyline();
            // Coordinates come as x,y pairs, so pair i/2 becomes vertex i/2 with no bulge and no
            // width; an odd count throws on xy[i + 1].
            for (int i = 0; i < xy.Length; i += 2) polyline.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            polyline.Closed = true;
            return polyline;
        }

        /// <summary>
        /// Returns what the command wrote; lines gets each LINE it added, as sorted "(x,y,z)-(x,y,z)"
        /// text with the lower end first and coordinates rounded to 6 decimals.
        /// </summary>
        private static string Run(out List<string> lines, params Polyline[] picks)
        {
            Database db = new Database();
            Document doc = new Document(db);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (Polyline pick in picks)
                {
                    space.AppendEntity(pick);
                    tr.AddNewlyCreatedDBObject(pick, true);
                    doc.Editor.PickedObjects.Add(pick.ObjectId);
                }
                // The transaction is committed before the command runs, so the command opens the
                // picks as existing objects in its own transaction.
                tr.Commit();
            }
            // The command finds its drawing through this static property, which every test
            // overwrites.
            Application.DocumentManager.MdiActiveDocument = doc;

            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The finally block restores the real console even if the command throws, so later
            // tests still print normally.
            try { new StraightSkeletonCommands().StraightSkeleton(); }
            finally { Console.SetOut(console); }

            lines = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                {
                    Line line = tr.GetObject(id, OpenMode.ForRead) as Line;
                    // The picked polylines share the space with the new lines; the as-cast skips
                    // them and anything else that is not a Line.
                    if (line == null) continue;
                    (double, double, double) a = Rounded(line.StartPoint), b = Rounded(line.EndPoint);
                    // Tuple CompareTo orders by X, then Y, then Z. A line drawn from (20,0,0) to
                    // (15,5,0) therefore reads "(15,5,0)-(20,0,0)" whichever way it was drawn.
                    lines.Add(a.CompareTo(b) < 0 ? Text(a) + "-" + Text(b) : Text(b) + "-" + Text(a));
                }
            }
            // Ordinal sorting removes any dependence on creation order; "(15," sorts before "(5,"
            // because '1' < '5'.
            lines.Sort(StringComparer.Ordinal);
            return output.ToString();
        }

        /// <summary>
        /// Rounding to 6 decimals hides floating noise such as 4.9999999999, so exact text
        /// comparisons hold.
        /// </summary>
        private static (double, double, double) Rounded(Point3d p)
        {
            // Adding 0.0 turns a rounded -0 into 0.
            return (Math.Round(p.X, 6) + 0.0, Math.Round(p.Y, 6) + 0.0, Math.Round(p.Z, 6) + 0.0);
        }

        private static string Text((double, double, double) p)
        {
            // InvariantCulture keeps a dot as the decimal separator, and the default format drops
            // trailing zeros, so 5.0 prints as 5 and 2.5 as 2.5.
            return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", p.Item1, p.Item2, p.Item3);
        }
    }
}
