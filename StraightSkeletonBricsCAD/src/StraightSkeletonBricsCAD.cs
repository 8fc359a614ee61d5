/*
 * Adds a BricsCAD command that builds straight-skeleton LINE entities from a selection of closed,
 * straight-segment, coplanar LWPOLYLINEs. All vertices are projected into one 2D frame (u, v)
 * taken from the first polyline, prepared by SkeletonEngine, and checked pairwise so that no two
 * boundaries touch. The boundaries are then nested by containment into a parent tree, where even
 * depth marks an island and odd depth marks a hole. Each island and its direct holes form one
 * region for SkeletonEngine.CalculateRegion, and a region that fails is reported and skipped. The
 * 2D segments are mapped back through the same frame into the current space, in one transaction
 * that is committed only when segments exist.
 */
using System;
using System.Collections.Generic;
using Teigha.Geometry;
using Teigha.Runtime;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using StraightSkeletonAutoCAD;
using DB = Teigha.DatabaseServices;

namespace StraightSkeletonBricsCAD
{
    public class StraightSkeletonCommands
    {
        [CommandMethod("STRAIGHTSKELETON")]
        public void StraightSkeleton()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document there is no editor or database to work with, so the
            // command just ends.
            if (doc == null) return;
            Editor ed = doc.Editor;
            DB.Database db = doc.Database;

            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "\nSelect closed planar LWPOLYLINE boundaries (islands, holes and nested islands), then press Enter: ";
            // The DXF start-code filter limits the selection to LWPOLYLINE entities, so other
            // curve types cannot be picked at all.
            SelectionFilter filter = new SelectionFilter(new DB.TypedValue[]
            {
                new DB.TypedValue((int)DB.DxfCode.Start, "LWPOLYLINE")
            });

            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            if (psr.Status != PromptStatus.OK || psr.Value == null) return;

            // Exceptions from the database or geometry calls inside are caught at the bottom and
            // shown as a single editor message.
            try
            {
                // Every early return inside this block disposes the transaction without Commit, so
                // no entity is added on any validation failure.
                using (DB.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DB.ObjectId[] ids = psr.Value.GetObjectIds();
                    if (ids == null || ids.Length == 0) return;

                    List<DB.Polyline> polylines = new List<DB.Polyline>(ids.Length);
                    for (int i=0;i<ids.Length;i++)
                    {
                        // The as-cast gives null for anything that is not a Polyline, and that
                        // case is rejected together with open polylines.
                        DB.Polyline pl = tr.GetObject(ids[i], DB.OpenMode.ForRead) as DB.Polyline;
                        if (pl == null || !pl.Closed)
                        {
                            ed.WriteMessage("\nEvery selected LWPOLYLINE must be closed. No entities were created.");
                            return;
                        }
                        if (pl.NumberOfVertices < 3)
                        {
                            ed.WriteMessage("\nEvery selected LWPOLYLINE must have at least three vertices. No entities were created.");
                            return;
                        }
                        polylines.Add(pl);
                    }

                    // The first selected polyline sets the plane, origin and axes used for every
                    // boundary and for mapping the results back.
                    DB.Polyline first = polylines[0];
                    Vector3d normal = first.Normal;
                    if (normal.Length < 1e-12) { ed.WriteMessage("\nThe first polyline has an invalid plane normal."); return; }
                    normal = normal.GetNormal();
                    Point3d planeOrigin = first.GetPoint3dAt(0);
                    Vector3d u = new Vector3d(0,0,0);
                    // The first edge with non-zero length after projection into the plane becomes
                    // u, so duplicate vertices are skipped; if vertices 0 and 1 coincide, the edge
                    // from 1 to 2 is used.
                    for (int i=1;i<first.NumberOfVertices;i++)
                    {
                        Vector3d candidate = first.GetPoint3dAt(i) - first.GetPoint3dAt(i-1);
                        candidate = candidate - normal.MultiplyBy(candidate.DotProduct(normal));
                        if (candidate.Length > 1e-12) { u = candidate.GetNormal(); break; }
                    }
                    if (u.Length < 1e-12) { ed.WriteMessage("\nThe first polyline has no non-zero boundary edge."); return; }
                    // n × u makes v perpendicular to u in the plane, so local (x, y) maps back as
                    // origin + x·u + y·v.
                    Vector3d v = normal.CrossProduct(u).GetNormal();

                    List<BoundaryInfo> boundaries = new List<BoundaryInfo>(polylines.Count);
                    for (int p=0;p<polylines.Count;p++)
                    {
                        DB.Polyline pl = polylines[p];
                        List<Vec2> local = new List<Vec2>(pl.NumberOfVertices);
                        for (int i=0;i<pl.NumberOfVertices;i++)
                        {
                            if (Math.Abs(pl.GetBulgeAt(i)) > 1e-12)
                            {
                                ed.WriteMessage("\nBulged/arc segments are not supported. Convert every selected boundary to straight segments first. No entities were created.");
                                return;
                            }
                            Point3d pt = pl.GetPoint3dAt(i);
                            Vector3d rel = pt - planeOrigin;
                            double offPlane = Math.Abs(rel.DotProduct(normal));
                            // The off-plane limit scales with distance from the origin: a vertex
                            // 1000 units away may sit up to 1e-4 off the plane, while near the
                            // origin the limit stays at 1e-7.
                            if (offPlane > 1e-7 * Math.Max(1.0,rel.Length)) { ed.WriteMessage("\nAll selected polylines must lie in the same plane. No entities were created."); return; }
                            local.Add(new Vec2(rel.DotProduct(u), rel.DotProduct(v)));
                        }
                        // Each boundary gets its own tolerance from its own local points, and the
                        // area is computed after PreparePolygon has run on the same list.
                        double tol = SkeletonEngine.GetGeometryTolerance(local);
                        string prepareError;
                        if (!SkeletonEngine.PreparePolygon(local, tol, out prepareError))
                        {
                            ed.WriteMessage("\nStraight skeleton boundary " + (p+1) + ": " + prepareError + " No entities were created.");
                            return;
                        }
                        double area = Math.Abs(SkeletonEngine.SignedArea2Value(local)) * 0.5;
                        // ids[p] matches polylines[p] because every polyline was added in
                        // selection order, with none skipped.
                        boundaries.Add(new BoundaryInfo(ids[p], local, tol, area));
                    }

                    // Every pair is tested with the larger of the two tolerances, so touching
                    // boundaries stop the command before any nesting or skeleton work.
                    for (int i=0;i<boundaries.Count;i++)
                        for (int j=i+1;j<boundaries.Count;j++)
                        {
                            double tol = Math.Max(boundaries[i].Tolerance, boundaries[j].Tolerance);
                            if (SkeletonEngine.BoundariesIntersect(boundaries[i].Points, boundaries[j].Points, tol))
                            {
                                ed.WriteMessage("\nSelected boundary polylines " + (i+1) + " and " + (j+1) + " intersect or touch. Separate, non-touching nested boundaries are required. No entities were created.");
                                return;
                            }
                        }

                    // Find the direct parent: the smallest-area larger boundary that contains the first vertex.
                    for (int child=0; child<boundaries.Count; child++)
                    {
                        // bestParent stays -1 when no larger boundary contains the child, which
                        // marks a top-level island.
                        double bestArea = double.PositiveInfinity;
                        int bestParent = -1;
                        for (int p=0;p<boundaries.Count;p++)
                        {
                            if (child == p) continue;
                            double tol = Math.Max(boundaries[child].Tolerance, boundaries[p].Tolerance);
                            // A parent must have a larger area by more than tol², so a boundary of
                            // equal or smaller area is never treated as an enclosing one.
                            if (boundaries[p].Area <= boundaries[child].Area + tol*tol) continue;
                            // Because boundaries were shown not to touch, one vertex lying inside
                            // another boundary means the whole child ring lies inside it.
                            if (PointInPolygon(boundaries[child].Points[0], boundaries[p].Points, tol))
                            {
                                // Keeping the smallest container picks the direct parent: for A
                                // (area 100) holding B (40) holding C (10), C's candidates are A
                                // and B, and B wins.
                                if (boundaries[p].Area < bestArea) { bestArea = boundaries[p].Area; bestParent = p; }
                            }
                        }
                        boundaries[child].Parent = bestParent;
                    }
                    // Depth counts ancestors, so in the A–B–C example the depths are 0, 1 and 2.
                    for (int i=0;i<boundaries.Count;i++) boundaries[i].Depth = GetDepth(boundaries, i);

                    List<Segment2> finalSegments = new List<Segment2>();
                    int successfulComponents = 0;
                    int skippedComponents = 0;
                    int processedHoles = 0;

                    for (int outer=0; outer<boundaries.Count; outer++)
                    {
                        // Odd depth means a hole; holes are only counted here and take part in
                        // their parent island's region.
                        if ((boundaries[outer].Depth & 1) != 0)
                        {
                            processedHoles++;
                            continue;
                        }
                        List<List<Vec2>> region = new List<List<Vec2>>();
                        List<Vec2> outerRing = new List<Vec2>(boundaries[outer].Points);
                        // The rings are copies, so reversing them leaves the stored boundary
                        // points unchanged; the outer ring is turned to non-positive signed area
                        // and the holes to non-negative, giving opposite orientations.
                        if (SkeletonEngine.SignedArea2Value(outerRing) > 0) outerRing.Reverse();
                        region.Add(outerRing);
                        for (int child=0; child<boundaries.Count; child++)
                        {
                            // Only direct children at odd depth become holes; an island inside a
                            // hole (depth 2) gets its own region in a later pass.
                            if (boundaries[child].Parent != outer || (boundaries[child].Depth & 1) == 0) continue;
                            List<Vec2> holeRing = new List<Vec2>(boundaries[child].Points);
                            if (SkeletonEngine.SignedArea2Value(holeRing) < 0) holeRing.Reverse();
                            region.Add(holeRing);
                        }
                        int regionVertexCount = 0;
                        for (int r=0;r<region.Count;r++) regionVertexCount += region[r].Count;
                        List<Segment2> regionResult = new List<Segment2>();
                        string regionError=null;
                        // The tolerance is recomputed over all rings of the region rather than
                        // taken from a single boundary.
                        double tol = SkeletonEngine.GetGeometryTolerance(region);
                        bool ok = false;
                        // An exception is turned into a failure result, so one bad region does not
                        // stop the remaining islands.
                        try { ok = SkeletonEngine.CalculateRegion(region, tol, out regionResult, out regionError); }
                        catch (System.Exception ex) { ok = false; regionError = "Calculation exception: " + ex.Message; }
                        if (!ok)
                        {
                            skippedComponents++;
                            ed.WriteMessage("\nStraight skeleton failed for island boundary " + (outer+1) + " (" + regionVertexCount + " effective vertices): " + (string.IsNullOrEmpty(regionError) ? "Unspecified wavefront failure." : regionError) + " This component was skipped; processing continues with the remaining selected components.");
                            continue;
                        }
                        // Segments are finalized for each region before they are merged into the
                        // combined list.
                        SkeletonEngine.FinalizeSegments(regionResult, tol);
                        successfulComponents++;
                        finalSegments.AddRange(regionResult);
                    }

                    // Returning here skips Commit, so nothing is written when every region failed
                    // or gave no segments.
                    if (finalSegments.Count == 0)
                    {
                        ed.WriteMessage("\nNo skeleton segments were produced. Successful island components: " + successfulComponents + "; skipped/failed components: " + skippedComponents + ". No further selected components remain to process.");
                        return;
                    }

                    // CurrentSpaceId is whichever space is active, model or paper, so the lines go
                    // where the user is working.
                    DB.BlockTableRecord btr = (DB.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, DB.OpenMode.ForWrite);
                    int created=0;
                    for (int i=0;i<finalSegments.Count;i++)
                    {
                        Segment2 seg = finalSegments[i];
                        // Segments of zero length are dropped and are not included in the created
                        // count.
                        if (seg.A.DistanceTo(seg.B) <= 1e-12) continue;
                        Point3d start = planeOrigin + u.MultiplyBy(seg.A.X) + v.MultiplyBy(seg.A.Y);
                        Point3d end = planeOrigin + u.MultiplyBy(seg.B.X) + v.MultiplyBy(seg.B.Y);
                        DB.Line line = new DB.Line(start, end);
                        // The new lines take the database's current defaults, such as the current
                        // layer.
                        line.SetDatabaseDefaults(db);
                        btr.AppendEntity(line);
                        tr.AddNewlyCreatedDBObject(line, true);
                        created++;
                    }
                    tr.Commit();
                    ed.WriteMessage("\nStraight skeleton created: " + created + " LINE entities from " + successfulComponents + " successful island component(s) and " + processedHoles + " hole(s).");
                    if (skippedComponents > 0)
                        ed.WriteMessage("\nSkipped/failed island component(s): " + skippedComponents + ". See the component-specific messages above. Other selected components were processed normally.");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nSTRAIGHTSKELETON error: " + ex.Message);
            }
        }

        /// <summary>
        /// A point within tol of any edge counts as inside; otherwise an even-odd ray cast toward
        /// +X decides. The half-open crossing test counts a vertex on the ray once and skips
        /// horizontal edges, so the division by b.Y−a.Y never meets zero.
        /// </summary>
        private static bool PointInPolygon(Vec2 point, List<Vec2> polygon, double tol)
        {
            bool inside=false;
            for (int i=0,j=polygon.Count-1;i<polygon.Count;j=i++)
            {
                Vec2 a=polygon[j], b=polygon[i];
                Vec2 ab=b-a;
                double l2=ab.LengthSquared;
                if (l2>tol*tol)
                {
                    double t=Vec2.Dot(point-a,ab)/l2;
                    // t is allowed slightly past 0 and 1, so a point near an edge endpoint is
                    // still caught by the distance test.
                    if (t>=-tol && t<=1+tol && point.DistanceTo(a+ab*t)<=tol) return true;
                }
                if ((a.Y>point.Y)!=(b.Y>point.Y))
                {
                    double x=a.X+(point.Y-a.Y)*(b.X-a.X)/(b.Y-a.Y);
                    if (point.X<x) inside=!inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Walks the parent chain to its top, counting links, and the guard stops the walk after at
        /// most one step per boundary.
        /// </summary>
        private static int GetDepth(List<BoundaryInfo> boundaries, int index)
        {
            int depth=0;
            int p=boundaries[index].Parent;
            int guard=0;
            while (p>=0 && guard++<boundaries.Count)
            {
                depth++;
                p=boundaries[p].Parent;
            }
            return depth;
        }
    }

    /// <summary>
    /// Holds one boundary's source id, local points, tolerance and area, plus the parent index and
    /// depth filled in during nesting.
    /// </summary>
    internal sealed class BoundaryInfo
    {
        public readonly DB.ObjectId Id;
        public readonly List<Vec2> Points;
        public double Area;
        public readonly double Tolerance;
        public int Depth;
        /// <summary>
        /// -1 means no enclosing boundary, the value GetDepth treats as the end of the chain.
        /// </summary>
        public int Parent=-1;
        public BoundaryInfo(DB.ObjectId id, List<Vec2> points, double tolerance, double area)
        { Id=id; Points=points; Tolerance=tolerance; Area=area; }
    }
}
