/*
 * Computes a straight skeleton by moving every boundary edge inward at unit speed and writing the
 * path of each moving corner into a list of segments. Calculate handles one ring that
 * PreparePolygon has made clockwise, and CalculateRegion handles several rings at once. Both
 * repeat the same cycle until no wavefront loop is left: NormalizeWavefronts, ComputeVelocities,
 * an event search for the time of the next edge collapse or contact, AdvanceAll, the split or
 * merge, and CollapseAll. The wavefront is a list of WaveLoop objects whose corners are moved in
 * place. Split events keep references to the loop and corners they were found on, and they are
 * applied only if those can still be found in the current lists. Tolerances come from
 * GetGeometryTolerance; the raw segments are joined along shared lines at the end, and
 * FinalizeSegments can also cut them where they cross.
 */
using System;
using System.Collections.Generic;

namespace StraightSkeletonAutoCAD
{
    /// <summary>
    /// Exact straight-skeleton wavefront calculation for a simple polygon.
    /// Reflex vertices split the wavefront.  Edge events collapse neighbouring corners.
    /// The output is a planar graph in model coordinates.
    /// </summary>
    internal static class SkeletonEngine
    {
        /// <summary>
        /// Threshold on the sine of a turn angle: cross products are compared with ANG_EPS times
        /// both edge lengths, so a corner counts as reflex only when it turns by more than this.
        /// </summary>
        private const double ANG_EPS = 1e-11;
        /// <summary>
        /// Smallest margin, in segment-parameter units, kept from segment ends in interior tests;
        /// used negatively, it widens the inclusive tests slightly past both ends.
        /// </summary>
        private const double PARAM_EPS = 1e-9;
        /// <summary>
        /// Limit on the cosine between two unit edge directions for a corner to count as a right
        /// angle; also the grid step for quantizing directions in MergeCollinearConnectedSegments.
        /// </summary>
        private const double ORTHO_DOT_EPS = 1e-8;

        /// <summary>
        /// Derives the working length tolerance from the point set. It is 1e-10 of the bounding-box
        /// diagonal, or 1e-14 of the largest absolute coordinate when that is larger, and never
        /// below 1e-10. Example: points spanning 1000 units near the origin give 1e-7. A 1-by-1 box
        /// near (1e6, 1e6) gives about 1.4e-10 relative but 1e-8 absolute, so the result is 1e-8. A
        /// null or empty list returns the 1e-10 floor.
        /// </summary>
        public static double GetGeometryTolerance(List<Vec2> points)
        {
            if (points == null || points.Count == 0) return 1e-10;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            double maxAbs = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                Vec2 p = points[i];
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
                maxAbs = Math.Max(maxAbs, Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
            }
            double dx = maxX - minX, dy = maxY - minY;
            double diagonal = Math.Sqrt(dx * dx + dy * dy);
            // A single point or coincident points give a zero diagonal; using 1 instead leaves the
            // result at the floor unless the absolute term is larger.
            if (!(diagonal > 0.0) || double.IsNaN(diagonal) || double.IsInfinity(diagonal)) diagonal = 1.0;
            double rel = diagonal * 1e-10;
            // The absolute term keeps the tolerance well above the spacing of doubles for
            // coordinates far from the origin, where the relative term alone could fall below it.
            double abs = maxAbs * 1e-14;
            return Math.Max(1e-10, Math.Max(rel, abs));
        }

        /// <summary>
        /// Same rule as the point-list overload, taken over all rings together so every ring shares
        /// one tolerance; null rings are skipped.
        /// </summary>
        public static double GetGeometryTolerance(List<List<Vec2>> rings)
        {
            if (rings == null || rings.Count == 0) return 1e-10;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            double maxAbs = 0.0;
            for (int r = 0; r < rings.Count; r++)
            {
                List<Vec2> ring = rings[r];
                if (ring == null) continue;
                for (int i = 0; i < ring.Count; i++)
                {
                    Vec2 p = ring[i];
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X);
                    maxY = Math.Max(maxY, p.Y);
                    maxAbs = Math.Max(maxAbs, Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
                }
            }
            double dx = maxX - minX, dy = maxY - minY;
            double diagonal = Math.Sqrt(dx * dx + dy * dy);
            // If every ring is null or empty, the bounds stay infinite and the diagonal comes out
            // infinite, so this fallback again gives the 1e-10 floor.
            if (!(diagonal > 0.0) || double.IsNaN(diagonal) || double.IsInfinity(diagonal)) diagonal = 1.0;
            double rel = diagonal * 1e-10;
            double abs = maxAbs * 1e-14;
            return Math.Max(1e-10, Math.Max(rel, abs));
        }

        /// <summary>
        /// Reports whether every corner is a right angle, meaning the cosine between the incoming
        /// and outgoing edge is within ORTHO_DOT_EPS of zero. Fewer than four corners, or any edge
        /// of practically zero length, gives false. Example: an axis-aligned L shape with six
        /// corners is orthogonal; a square with one corner nudged off is not.
        /// </summary>
        public static bool IsOrthogonal(List<Vec2> polygon)
        {
            if (polygon == null || polygon.Count < 4) return false;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vec2 prev = polygon[i] - polygon[(i + polygon.Count - 1) % polygon.Count];
                Vec2 next = polygon[(i + 1) % polygon.Count] - polygon[i];
                double lp = prev.Length, ln = next.Length;
                if (lp <= 1e-30 || ln <= 1e-30) return false;
                // Dividing by both lengths turns the dot product into the cosine, so the test does
                // not depend on edge length.
                double c = Vec2.Dot(prev, next) / (lp * ln);
                if (Math.Abs(c) > ORTHO_DOT_EPS) return false;
            }
            return true;
        }

        /// <summary>
        /// Cleans and checks a boundary in place before Calculate. It removes collinear and
        /// repeated corners, rejects near-zero area, makes the order clockwise and rejects
        /// self-touching boundaries. The list stays modified even when false is returned, and error
        /// then holds the reason.
        /// </summary>
        public static bool PreparePolygon(List<Vec2> polygon, double tol, out string error)
        {
            error = null;
            // Cleaning must come before the simplicity test: a repeated point would leave a
            // zero-length edge touching the next-but-one edges, which IsSimple would report as a
            // self-touch.
            RemoveDuplicatesAndCollinear(polygon, tol);
            if (polygon.Count < 3)
            {
                error = "The boundary degenerates to fewer than three different corners.";
                return false;
            }

            // SignedArea2 returns twice the signed area; a positive value means counterclockwise
            // order in a Y-up system.
            double area = SignedArea2(polygon);
            // Compared with tol squared because the value is an area. Example: tol 1e-10 gives a
            // limit of 1e-20, so only practically flat boundaries are rejected here.
            if (Math.Abs(area) <= tol * tol)
            {
                error = "The boundary has zero or near-zero area.";
                return false;
            }

            // The wavefront mathematics are formulated for clockwise boundaries.
            if (area > 0.0) polygon.Reverse();

            // IsSimple treats any contact between non-adjacent edges as failure, so a boundary
            // that meets itself at a single point is rejected as well.
            if (!IsSimple(polygon, tol))
            {
                error = "The boundary must be a simple polygon without self-intersections or touching edges.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the event loop for one boundary that is already clockwise. Each pass finds the
        /// earliest event time, moves every corner to it while writing the corner paths into
        /// result, and then applies splits and collapses. The loop ends when every wavefront loop
        /// has shrunk to a point or a segment. On failure it returns false with a message, and
        /// result keeps the segments written so far.
        /// </summary>
        public static bool Calculate(List<Vec2> polygon, double tol, bool orthogonal, out List<Segment2> result, out string error)
        {
            result = new List<Segment2>();
            error = null;
            List<WaveLoop> loops = new List<WaveLoop>();
            // Every corner gets reflex sign 1 to match the clockwise order; the WaveVertex objects
            // are new, so moving them leaves the polygon list unchanged.
            loops.Add(new WaveLoop(CloneVertices(polygon, 1), true));

            // Event tolerance is ten times the geometry tolerance, at least 1e-10; it decides when
            // an edge counts as collapsed and when a corner counts as touching an edge.
            double eventTol = Math.Max(tol * 10.0, 1e-10);
            int n0 = polygon.Count;
            // The budget grows with the corner count: 3 corners get the minimum of 500 passes, 10
            // corners get 1000, and 1000 or more corners reach the cap below.
            long eventBudget0 = Math.Max(500L, n0 * 100L);
            // Keep the event cap practical for interactive AutoCAD use.
            if (eventBudget0 > 100000L) eventBudget0 = 100000L;
            int eventBudget = (int)eventBudget0;
            int guard = 0;

            while (loops.Count > 0)
            {
                if (++guard > eventBudget)
                {
                    error = "The event limit was reached. The polygon may contain a near-degenerate configuration.";
                    return false;
                }

                // Normalization runs before the velocities because ComputeVelocities stops on
                // edges at or below tol and on flat or folded corners.
                NormalizeWavefronts(loops, result, eventTol);
                if (loops.Count == 0) break;

                string velocityError;
                if (!ComputeVelocities(loops, tol, out velocityError))
                {
                    error = velocityError;
                    return false;
                }

                double dt;
                SplitEvent split;
                // Returns the earliest event time and the split found at that time or within a
                // small tolerance of it, or null when an edge collapse comes first. Times are in
                // units of edge offset, since every edge advances at speed one.
                if (!FindNextEvent(loops, tol, eventTol, orthogonal, out dt, out split))
                {
                    error = "No valid edge-collapse or reflex-vertex split event could be found. Check for narrow features or degeneracies.";
                    return false;
                }

                // A slightly negative dt from rounding is treated as zero. NaN passes this test
                // unchanged and is caught by the next check.
                if (dt < 0.0) dt = 0.0;
                if (double.IsNaN(dt) || double.IsInfinity(dt) || dt > 1e100)
                {
                    error = "The next wavefront event is not finite.";
                    return false;
                }

                // Each corner moves along its velocity for dt, and the path from its old to its
                // new position is appended to result; skeleton arcs are built piece by piece this
                // way.
                AdvanceAll(loops, dt, result, tol);

                // A reflex split and edge collapses can occur at the same time.
                // Performing the split first frequently produces valid new loops;
                // subsequent collapse checking removes any tiny needles.
                bool changed = split != null && ApplySplit(loops, split, eventTol);
                // CollapseAll carries loops without a short edge over unchanged and replaces any
                // loop that had one with a newly built loop.
                bool collapsed = CollapseAll(loops, result, eventTol);

                // Very small touching child loops can become invalid after collapse.
                // Try the split once more after collapse when none was accepted first.
                if (!changed && split != null)
                    changed = ApplySplit(loops, split, eventTol);

                // Loops that shrank to two corners are written out as segments and dropped here,
                // so the next pass starts from loops of three or more corners.
                NormalizeWavefronts(loops, result, eventTol);

                if (!(changed || collapsed))
                {
                    // No event was accepted.  This is usually caused by a zero-time
                    // degeneracy that has become exactly collinear after the last walk.
                    if (TryImmediateSplit(loops, eventTol))
                    {
                        // The immediate split can leave spikes where a corner folds back, and
                        // ResolveNeedles trims them. This retry still counts against the event
                        // budget.
                        ResolveNeedles(loops, result, eventTol);
                        continue;
                    }

                    error = "An event was reached but could not be resolved reliably. This is usually caused by simultaneous split/collapse events or nearly coincident edges.";
                    return false;
                }
            }

            // Joins collinear pieces written by successive advances, so a straight arc crossed by
            // several events comes out as one segment.
            MergeCollinearConnectedSegments(result, eventTol);
            return true;
        }

        /// <summary>
        /// Public access to twice the signed area; the sign tells a counterclockwise ring
        /// (positive) from a clockwise one.
        /// </summary>
        public static double SignedArea2Value(List<Vec2> polygon)
        {
            return SignedArea2(polygon);
        }

        /// <summary>
        /// Tests every edge of a against every edge of b, after a widened bounding-box check, and
        /// returns true at the first crossing or touch within tol. Both lists are treated as closed
        /// rings, and the cost is the product of their corner counts.
        /// </summary>
        public static bool BoundariesIntersect(List<Vec2> a, List<Vec2> b, double tol)
        {
            for (int i = 0; i < a.Count; i++)
            {
                Vec2 a0 = a[i], a1 = a[(i + 1) % a.Count];
                // Boxes are widened by tol so that edges touching only within tolerance still
                // reach SegmentsIntersect.
                double aminX = Math.Min(a0.X, a1.X) - tol, amaxX = Math.Max(a0.X, a1.X) + tol;
                double aminY = Math.Min(a0.Y, a1.Y) - tol, amaxY = Math.Max(a0.Y, a1.Y) + tol;
                for (int j = 0; j < b.Count; j++)
                {
                    Vec2 b0 = b[j], b1 = b[(j + 1) % b.Count];
                    if (amaxX < Math.Min(b0.X, b1.X) - tol || Math.Max(b0.X, b1.X) + tol < aminX ||
                        amaxY < Math.Min(b0.Y, b1.Y) - tol || Math.Max(b0.Y, b1.Y) + tol < aminY)
                        continue;
                    if (SegmentsIntersect(a0, a1, b0, b1, tol)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the wavefront for several rings at once, such as an outer boundary with holes or
        /// islands. Each ring keeps its own orientation, and loops from different rings that meet
        /// are merged into one. Compared with Calculate, it adds guards against repeated zero-time
        /// events, because contacts between rings can recur without time moving forward.
        /// </summary>
        public static bool CalculateRegion(List<List<Vec2>> rings, double tol, out List<Segment2> result, out string error)
        {
            result = new List<Segment2>();
            error = null;
            if (rings == null || rings.Count == 0)
            {
                error = "The island component has no boundary rings.";
                return false;
            }

            if (rings.Count == 1)
            {
                // A single ring is handed to Calculate as a copy, with no orientation change, and
                // with the orthogonal flag taken from its corners.
                List<Vec2> single = new List<Vec2>(rings[0]);
                return Calculate(single, tol, IsOrthogonal(single), out result, out error);
            }

            List<WaveLoop> loops = new List<WaveLoop>(rings.Count);
            int n0 = 0;
            for (int r = 0; r < rings.Count; r++)
            {
                if (rings[r] == null || rings[r].Count < 3)
                {
                    error = "An island or hole ring has fewer than three corners.";
                    return false;
                }
                // Orientation is taken per ring from the area sign. A negative area gives a
                // clockwise loop with reflex sign 1, and any other ring a counterclockwise loop
                // with sign -1; FindNextRegionEvent uses this sign to choose which turn direction
                // counts as reflex.
                bool clockwise = SignedArea2(rings[r]) < 0.0;
                loops.Add(new WaveLoop(CloneVertices(rings[r], clockwise ? 1 : -1), clockwise));
                n0 += rings[r].Count;
            }

            double eventTol = Math.Max(tol * 10.0, 1e-10);
            // The budget is 2000 + 64n + 4n² for n corners in all, capped at 10000. Example: 20
            // corners give 2000 + 1280 + 1600 = 4880; from 38 corners on, the cap applies.
            long eventBudget0 = Math.Max(1L, n0);
            eventBudget0 = 2000L + 64L * eventBudget0 + 4L * eventBudget0 * eventBudget0;
            if (eventBudget0 > 10000L) eventBudget0 = 10000L;
            int eventBudget = (int)eventBudget0;
            int guard = 0;
            int zeroTimeGuard = 0;
            int noProgressGuard = 0;
            int immediateGuard = 0;
            // The zero-time limit is twice the corner count, kept between 64 and 512. Example: 20
            // corners give 64, 100 corners give 200 and 300 corners give 512.
            int zeroTimeLimit = Math.Max(64, Math.Min(512, n0 * 2));
            int validationAttempt = 0;

            // Holes and islands can meet in many simultaneous configurations.
            // Every accepted zero-time move must make measurable progress.

            while (loops.Count > 0)
            {
                if (++guard > eventBudget)
                {
                    error = "The island/hole wavefront event limit was reached. The component may contain a near-degenerate configuration.";
                    return false;
                }

                NormalizeWavefronts(loops, result, eventTol);
                if (loops.Count == 0) break;

                string velocityError;
                if (!ComputeVelocities(loops, tol, out velocityError))
                {
                    error = velocityError;
                    return false;
                }

                double dt;
                SplitEvent splitEvent;
                if (!FindNextRegionEvent(loops, tol, eventTol, out dt, out splitEvent))
                {
                    error = "No valid edge-collapse, split, or island/hole contact event could be found.";
                    return false;
                }
                if (dt < 0.0) dt = 0.0;
                if (double.IsNaN(dt) || double.IsInfinity(dt) || dt > 1e100)
                {
                    error = "The next island/hole wavefront event is not finite.";
                    return false;
                }

                int loopsBefore = loops.Count;
                // Loop and corner counts taken before the step are the measure of progress; an
                // accepted event that leaves both unchanged counts as making none.
                int verticesBefore = CountWaveVertices(loops);
                double maxSpeed = GetMaximumWaveSpeed(loops);

                // A step no longer than the event tolerance divided by the fastest
                // corner speed counts as a zero-time event.
                double stationaryTolerance = eventTol / Math.Max(1.0, maxSpeed);
                // Example: eventTol 1e-9 and a fastest corner speed of 2 give a limit of 5e-10, so
                // a step of 4e-10 counts as stationary.
                bool stationaryEvent = dt <= stationaryTolerance;

                AdvanceAll(loops, dt, result, tol);
                // Same order as in Calculate: the ring contact or split is tried first, collapses
                // follow, and a refused event is tried once more after them.
                bool eventChanged = splitEvent != null && ApplyRegionEvent(loops, splitEvent, eventTol);
                bool collapsed = CollapseAll(loops, result, eventTol);
                if (!eventChanged && splitEvent != null)
                    eventChanged = ApplyRegionEvent(loops, splitEvent, eventTol);
                NormalizeWavefronts(loops, result, eventTol);

                if (eventChanged || collapsed)
                {
                    immediateGuard = 0;
                    int loopsAfter = loops.Count;
                    int verticesAfter = CountWaveVertices(loops);
                    // Progress is judged only by counts, so an event that rearranges corners but
                    // keeps the same number of loops and corners counts as no change.
                    bool topologyChanged = loopsAfter != loopsBefore || verticesAfter != verticesBefore;

                    // Three accepted events in a row without a count change end the calculation,
                    // whether or not time moved forward.
                    if (topologyChanged) noProgressGuard = 0;
                    else if (++noProgressGuard > 2)
                    {
                        error = "The island/hole wavefront stopped changing topology after repeated events. The boundary may contain unresolved near-coincident features.";
                        return false;
                    }

                    // zeroTimeGuard counts consecutive stationary events; any step that moves time
                    // forward resets it in the branch below.
                    if (stationaryEvent)
                    {
                        ++zeroTimeGuard;
                        if (topologyChanged) validationAttempt = 0;
                        else validationAttempt++;

                        if (validationAttempt > 8)
                        {
                            error = "The island/hole wavefront stalled at a repeated zero-time event. The input contains a numerically unresolved contact.";
                            return false;
                        }

                        if (zeroTimeGuard > zeroTimeLimit)
                        {
                            error = "The island/hole wavefront exceeded the zero-time event safety limit. No further geometric progress was possible.";
                            return false;
                        }
                    }
                    else
                    {
                        zeroTimeGuard = 0;
                        validationAttempt = 0;
                    }
                    continue;
                }

                // No event was accepted, so a contact that already exists at the current positions
                // is looked for and applied directly. Each such retry raises both immediateGuard
                // and zeroTimeGuard, so a contact that keeps reappearing stops the run after
                // zeroTimeLimit retries.
                if (TryImmediateRegionEvent(loops, eventTol))
                {
                    ResolveNeedles(loops, result, eventTol);
                    ++immediateGuard;
                    ++zeroTimeGuard;
                    if (immediateGuard > zeroTimeLimit || zeroTimeGuard > zeroTimeLimit)
                    {
                        error = "The island/hole wavefront exceeded its immediate-event safety limit. A repeated zero-time contact was detected.";
                        return false;
                    }
                    continue;
                }

                error = "An island/hole event was reached but could not be resolved reliably. This usually indicates simultaneous contacts or nearly coincident boundaries.";
                return false;
            }

            MergeCollinearConnectedSegments(result, eventTol);
            return true;
        }

        /// <summary>
        /// Event search across all loops. It returns the earliest edge-collapse time and, when one
        /// exists at about that time, the split or ring-contact event found there. The first pass
        /// refreshes every loop's edge cache and collapse times. The second tests corners against
        /// edges of all loops, but tests a corner against its own loop only when it is reflex. It
        /// returns false when no edge shrinks and no contact lies ahead.
        /// </summary>
        private static bool FindNextRegionEvent(List<WaveLoop> loops, double tol, double eventTol, out double bestTime, out SplitEvent bestEvent)
        {
            bestTime = double.PositiveInfinity;
            bestEvent = null;

            // Edge cache per loop: edge length, tangent, inward normal and line offset.
            // Built once per call to FindNextRegionEvent.
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> V = loops[li].Vertices;
                int n = V.Count;
                WaveEdgeInfo[] ec = loops[li].EdgeCache;
                if (ec == null || ec.Length != n) { ec = new WaveEdgeInfo[n]; loops[li].EdgeCache = ec; }
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    Vec2 e = V[j].P - V[i].P;
                    double el = e.Length;
                    Vec2 tan = (el > 1e-30) ? (e / el) : new Vec2(0, 0);
                    // Right-hand normal of the edge; ComputeVelocities moves corners so that each
                    // edge advances along this same normal at unit speed.
                    Vec2 nin = new Vec2(tan.Y, -tan.X);
                    // LineC is the line offset nin·P, so nin·X - LineC is a point's signed
                    // distance from the edge line, positive on the side the edge advances toward.
                    ec[i] = new WaveEdgeInfo(el, tan, nin, Vec2.Dot(nin, V[i].P));

                    // Edge-collapse candidate for this single edge.
                    double dt;
                    if (el <= eventTol) dt = 0.0;
                    else
                    {
                        // shrink is the rate at which the edge shortens, the end corners' relative
                        // velocity along it. Example: length 2, start velocity (1,1), end velocity
                        // (-1,1) and tangent (1,0) give shrink 2 and a collapse at dt 1. Edges
                        // that keep their length or grow are skipped.
                        double shrink = -Vec2.Dot(V[j].Velocity - V[i].Velocity, tan);
                        if (shrink <= 1e-14) continue;
                        dt = el / shrink;
                    }
                    if (dt >= -eventTol && dt < bestTime)
                    {
                        bestTime = Math.Max(0.0, dt);
                        // A strictly earlier collapse discards any event found so far, since that
                        // event lies after it.
                        bestEvent = null;
                    }
                }
            }

            // This pass reads the EdgeCache of every loop, including other loops, so the pass
            // above must have finished for all loops first.
            for (int li = 0; li < loops.Count; li++)
            {
                WaveLoop srcLoop = loops[li];
                List<WaveVertex> srcV = srcLoop.Vertices;
                int srcN = srcV.Count;

                bool[] srcReflex = srcLoop.ReflexCache;
                if (srcReflex == null || srcReflex.Length != srcN) { srcReflex = new bool[srcN]; srcLoop.ReflexCache = srcReflex; }
                for (int i = 0; i < srcN; i++)
                {
                    int prev = (i - 1 + srcN) % srcN;
                    Vec2 e0 = srcV[i].P - srcV[prev].P;
                    Vec2 e1 = srcV[(i + 1) % srcN].P - srcV[i].P;
                    double l0 = e0.Length, l1 = e1.Length;
                    double cr = Vec2.Cross(e0, e1);
                    double crTol = ANG_EPS * l0 * l1;
                    int rs = srcV[i].ReflexSign;
                    // A corner is reflex when its turn (the cross of incoming and outgoing edge)
                    // has the sign given by ReflexSign and its sine exceeds ANG_EPS. Corners with
                    // sign 0, such as merge contacts, are never reflex, and neither are corners
                    // next to an edge at or below tol.
                    srcReflex[i] = l0 > tol && l1 > tol && (rs > 0 ? cr > crTol : rs < 0 ? cr < -crTol : false);
                }

                for (int vi = 0; vi < srcN; vi++)
                {
                    Vec2 apex0 = srcV[vi].P;
                    Vec2 apexVel = srcV[vi].Velocity;

                    bool haveCandidateSpan = !double.IsInfinity(bestTime) && !double.IsNaN(bestTime) && bestTime < 1e100;
                    // Box covering the apex's straight path from now to the current best time,
                    // widened by 8 eventTol; it is compared with each target edge's swept box
                    // below.
                    Vec2 apex1 = haveCandidateSpan ? apex0 + apexVel * bestTime : apex0;
                    double minX = Math.Min(apex0.X, apex1.X) - eventTol * 8.0;
                    double maxX = Math.Max(apex0.X, apex1.X) + eventTol * 8.0;
                    double minY = Math.Min(apex0.Y, apex1.Y) - eventTol * 8.0;
                    double maxY = Math.Max(apex0.Y, apex1.Y) + eventTol * 8.0;

                    for (int tli = 0; tli < loops.Count; tli++)
                    {
                        WaveLoop targetLoop = loops[tli];
                        List<WaveVertex> tv = targetLoop.Vertices;
                        int tn = tv.Count;
                        WaveEdgeInfo[] tec = targetLoop.EdgeCache;
                        bool sameLoop = object.ReferenceEquals(srcLoop, targetLoop);

                        // Within its own loop only a reflex corner can start a split; against
                        // another loop every corner is tested, since rings can meet at any corner.
                        if (sameLoop && !srcReflex[vi]) continue;

                        for (int ti = 0; ti < tn; ti++)
                        {
                            int ti2 = (ti + 1) % tn;
                            // The two edges that end at the apex are its own and are never
                            // targets.
                            if (sameLoop && (ti == vi || ti2 == vi)) continue;

                            WaveEdgeInfo edge = tec[ti];
                            if (edge.Length <= tol) continue;

                            // Skip edges whose swept area up to the current best time
                            // cannot reach the swept area of the apex.
                            if (haveCandidateSpan)
                            {
                                Vec2 b0 = tv[ti].P;
                                Vec2 b1 = tv[ti2].P;
                                Vec2 b0At = b0 + tv[ti].Velocity * bestTime;
                                Vec2 b1At = b1 + tv[ti2].Velocity * bestTime;
                                double eMinX = Math.Min(Math.Min(b0.X, b1.X), Math.Min(b0At.X, b1At.X));
                                double eMaxX = Math.Max(Math.Max(b0.X, b1.X), Math.Max(b0At.X, b1At.X));
                                double eMinY = Math.Min(Math.Min(b0.Y, b1.Y), Math.Min(b0At.Y, b1At.Y));
                                double eMaxY = Math.Max(Math.Max(b0.Y, b1.Y), Math.Max(b0At.Y, b1At.Y));
                                // Both edge ends move linearly, so every point of the edge during
                                // the span stays inside the box of its four end positions; if that
                                // box misses the apex box, no contact can happen before bestTime.
                                if (eMaxX < minX || eMinX > maxX || eMaxY < minY || eMinY > maxY) continue;
                            }

                            Vec2 nIn = edge.Inward;
                            Vec2 a0 = tv[ti].P;

                            // Compute candidate split time.  When the apex already lies on
                            // the candidate target edge, the event happens at time zero.
                            double d0 = Vec2.Dot(nIn, apex0) - edge.LineC;
                            // The edge line advances at unit speed while the apex moves
                            // nIn·apexVel along the same normal, so the gap closes at shrink per
                            // unit time. Example: d0 3 and nIn·apexVel -1 give shrink 2 and
                            // contact at dt 1.5.
                            double shrink = 1.0 - Vec2.Dot(nIn, apexVel);
                            bool grazingStart = Math.Abs(d0) <= eventTol &&
                                               PointOnMovingEdge(apex0, a0, tv[ti2].P, edge.Tangent, eventTol, true);
                            // Within one loop, an apex that already lies on the edge, or within 4
                            // eventTol of either of its ends, is handled as an event at time zero
                            // instead of solving for dt.
                            bool sameVertexTarget = sameLoop &&
                                               ((Math.Abs(d0) <= eventTol && PointOnMovingEdge(apex0, a0, tv[ti2].P, edge.Tangent, eventTol, false)) ||
                                                apex0.DistanceTo(a0) <= eventTol * 4.0 ||
                                                apex0.DistanceTo(tv[ti2].P) <= eventTol * 4.0);

                            double dt;
                            if (grazingStart || sameVertexTarget) dt = 0.0;
                            else
                            {
                                // Otherwise the gap must be closing and the apex must lie more
                                // than tol ahead of the line; an apex behind the line never meets
                                // this edge.
                                if (shrink <= 1e-14 || d0 <= tol) continue;
                                dt = d0 / shrink;
                            }
                            if (dt < -eventTol) continue;

                            double speedMax = Math.Max(apexVel.Length,
                                Math.Max(tv[ti].Velocity.Length, tv[ti2].Velocity.Length));
                            // Converts the distance tolerance into time using the fastest of the
                            // three corners. Example: eventTol 1e-9 and speed 2 give 5e-10, so a
                            // candidate up to that much after bestTime is still kept.
                            double candidateTol = eventTol / Math.Max(1.0, speedMax);
                            if (dt > bestTime + candidateTol) continue;

                            // Verify contact at the candidate time before accepting
                            Vec2 apexAt = apex0 + apexVel * dt;
                            Vec2 a0At = a0 + tv[ti].Velocity * dt;
                            Vec2 a1At = tv[ti2].P + tv[ti2].Velocity * dt;

                            bool useVertexSplit = false;
                            WaveVertex splitTarget = tv[ti];
                            // Contact is checked at the candidate time against the edge's moved
                            // ends. For the same loop the apex must lie strictly inside the edge;
                            // for another loop the end points count too.
                            bool onEdge = PointOnMovingEdge(apexAt, a0At, a1At, edge.Tangent, eventTol * 4.0, sameLoop);
                            double distA0 = apexAt.DistanceTo(a0At);
                            double distA1 = apexAt.DistanceTo(a1At);
                            double vertexTol = eventTol * 4.0;
                            if (!onEdge)
                            {
                                // Reflex-edge touch possible only if apex is within tol of an endpoint
                                if (distA0 <= vertexTol || distA1 <= vertexTol)
                                {
                                    int tgtVi = distA0 <= distA1 ? ti : ti2;
                                    // A target corner that is the apex or next to it would be
                                    // refused by ApplyVertexSplit, so the candidate is dropped
                                    // here.
                                    if (sameLoop && (tgtVi == vi || (tgtVi + 1) % srcN == vi || (vi + 1) % srcN == tgtVi))
                                        continue;  // skip: split vertex IS the reflex vertex
                                    splitTarget = tv[tgtVi];
                                    useVertexSplit = true;
                                }
                                else
                                {
                                    continue; // No point contact — this edge is not the target.
                                }
                            }
                            else if (distA0 <= vertexTol || distA1 <= vertexTol)
                            {
                                // Even on the edge, an apex within 4 eventTol of an end becomes a
                                // vertex event at that end, so the contact snaps to the existing
                                // corner.
                                int tgtVi = distA0 <= distA1 ? ti : ti2;
                                if (sameLoop && (tgtVi == vi || (tgtVi + 1) % srcN == vi || (vi + 1) % srcN == tgtVi))
                                    continue;
                                splitTarget = tv[tgtVi];
                                useVertexSplit = true;
                            }

                            if (dt < bestTime) bestTime = Math.Max(0.0, dt);
                            SplitEvent ev = new SplitEvent(srcLoop, targetLoop, srcV[vi], splitTarget, Math.Max(0.0, dt), useVertexSplit);
                            // A later candidate within candidateTol of the held event replaces it,
                            // so among near-simultaneous contacts the last one found is applied.
                            if (bestEvent == null || dt <= bestEvent.Time + candidateTol)
                                bestEvent = ev;
                        }
                    }
                }
            }

            // Only an infinite or NaN time counts as failure.
            return !double.IsInfinity(bestTime) && !double.IsNaN(bestTime);
        }

        /// <summary>
        /// Routes an event by its two loops: one loop means a split into two loops, and two
        /// different loops mean a merge into one.
        /// </summary>
        private static bool ApplyRegionEvent(List<WaveLoop> loops, SplitEvent ev, double tol)
        {
            if (ev == null) return false;
            if (object.ReferenceEquals(ev.Loop, ev.TargetLoop))
                return ApplySplit(loops, ev, tol);
            return ApplyMerge(loops, ev, tol);
        }

        /// <summary>
        /// Joins two loops where a corner of the source loop touches an edge or corner of the
        /// target loop. The new loop starts at the contact, runs once around the target, returns to
        /// the contact, then runs around the source without the touching corner. Both old loops are
        /// replaced by the merged one at the lower index. It returns false without changes when the
        /// event no longer matches the positions.
        /// </summary>
        private static bool ApplyMerge(List<WaveLoop> loops, SplitEvent ev, double tol)
        {
            int sourceLoopIdx = loops.IndexOf(ev.Loop);
            int targetLoopIdx = loops.IndexOf(ev.TargetLoop);
            if (sourceLoopIdx < 0 || targetLoopIdx < 0 || sourceLoopIdx == targetLoopIdx) return false;

            List<WaveVertex> src = ev.Loop.Vertices;
            List<WaveVertex> dst = ev.TargetLoop.Vertices;
            int reflexIdx = src.IndexOf(ev.Reflex);
            int dstStart = dst.IndexOf(ev.TargetStart);
            if (reflexIdx < 0 || dstStart < 0 || src.Count < 3 || dst.Count < 3) return false;
            int dstEnd = (dstStart + 1) % dst.Count;

            Vec2 contact;
            bool contactInsideDstEdge = false;
            if (ev.TargetIsVertex)
            {
                contact = dst[dstStart].P;
                // A vertex contact is accepted only within 16 tol of the touching corner, and that
                // target corner's position becomes the contact point.
                if (contact.DistanceTo(ev.Reflex.P) > tol * 16.0) return false;
            }
            else
            {
                Vec2 ep = dst[dstEnd].P - dst[dstStart].P;
                double el = ep.Length;
                if (el <= tol) return false;
                double u;
                if (!PointOnSegment(ev.Reflex.P, dst[dstStart].P, dst[dstEnd].P, tol * 16.0, false, out u)) return false;
                // The projection is clamped into the edge because the inclusive test allows a tiny
                // overshoot past either end.
                if (u < 0.0) u = 0.0; if (u > 1.0) u = 1.0;
                double interiorMargin = Math.Max(PARAM_EPS, tol * 16.0 / el);
                // Example: edge length 1 and tol 1e-9 give a margin of 1.6e-8. A contact that
                // close to the edge's end is treated as touching the next corner, which becomes
                // dstStart with u 0.
                if (u >= 1.0 - interiorMargin)
                {
                    dstStart = dstEnd;
                    dstEnd = (dstStart + 1) % dst.Count;
                    u = 0.0;
                }
                // A contact near the edge's start is treated as touching that corner, so the
                // corner is replaced by the contact instead of being kept beside it.
                contactInsideDstEdge = u > interiorMargin;
                contact = contactInsideDstEdge ? dst[dstStart].P + (dst[dstEnd].P - dst[dstStart].P) * u : dst[dstStart].P;
                if (contact.DistanceTo(ev.Reflex.P) > tol * 16.0) return false;
            }

            // Example: target corners d0 to d3 with the contact inside edge d1-d2 give c, d2, d3,
            // d0, d1, c, then the source corners after the touching one. With the contact at
            // corner d1, d1 is left out: c, d2, d3, d0, c and so on.
            List<WaveVertex> merged = new List<WaveVertex>(src.Count + dst.Count + 1);
            merged.Add(new WaveVertex(contact, 0));
            if (contactInsideDstEdge)
            {
                int i = (dstStart + 1) % dst.Count;
                int guard = 0;
                while (guard++ <= dst.Count)
                {
                    merged.Add(dst[i]);
                    if (i == dstStart) break;
                    i = (i + 1) % dst.Count;
                }
            }
            else
            {
                // Contact at a corner: every target corner except dstStart is copied, so the
                // contact takes that corner's place.
                for (int i = (dstStart + 1) % dst.Count, guard = 0; i != dstStart && guard++ < dst.Count; i = (i + 1) % dst.Count)
                    merged.Add(dst[i]);
            }
            // The contact is added a second time so that it both opens and closes the target walk;
            // the merged loop passes through that point twice.
            merged.Add(new WaveVertex(contact, 0));
            int j = (reflexIdx + 1) % src.Count;
            int srcGuard = 0;
            // Source corners are copied from the one after the touching corner round to the one
            // before it; the touching corner itself is dropped.
            while (j != reflexIdx && srcGuard++ < src.Count)
            {
                merged.Add(src[j]);
                j = (j + 1) % src.Count;
            }
            if (merged.Count < 3) return false;

            // The merged loop is clockwise if either input was. Corners that keep a reflex sign
            // are rewritten to match, and the contact corners keep sign 0, so they are never taken
            // as reflex.
            bool clockwise = ev.Loop.Clockwise || ev.TargetLoop.Clockwise;
            int sign = clockwise ? 1 : -1;
            for (int i = 0; i < merged.Count; i++)
            {
                if (merged[i].ReflexSign != 0) merged[i] = new WaveVertex(merged[i].P, sign);
            }

            int low = Math.Min(sourceLoopIdx, targetLoopIdx);
            int high = Math.Max(sourceLoopIdx, targetLoopIdx);
            // Removing the higher index first keeps the lower index valid for the second removal
            // and for the insert.
            loops.RemoveAt(high);
            loops.RemoveAt(low);
            loops.Insert(low, new WaveLoop(merged, clockwise));
            return true;
        }

        /// <summary>
        /// Fallback for a pass that accepted no event: finds a contact that already exists at the
        /// current positions and applies it at once. A reflex corner first tries a vertex split
        /// with any non-adjacent corner of its loop within 8 tol. After that, every corner tries
        /// the edges of other loops, and reflex corners also try the edges of their own loop. The
        /// first event that applies ends the search.
        /// </summary>
        private static bool TryImmediateRegionEvent(List<WaveLoop> loops, double tol)
        {
            for (int li = 0; li < loops.Count; li++)
            {
                WaveLoop srcLoop = loops[li];
                List<WaveVertex> V = srcLoop.Vertices;
                int n = V.Count;
                for (int vi = 0; vi < n; vi++)
                {
                    int prev = (vi + n - 1) % n;
                    Vec2 e0 = V[vi].P - V[prev].P;
                    Vec2 e1 = V[(vi + 1) % n].P - V[vi].P;
                    double l0 = e0.Length, l1 = e1.Length;
                    double cr = Vec2.Cross(e0, e1);
                    double crTol = ANG_EPS * l0 * l1;
                    int rs = V[vi].ReflexSign;
                    bool isReflex = l0 > tol && l1 > tol && (rs > 0 ? cr > crTol : rs < 0 ? cr < -crTol : false);
                    if (isReflex)
                    {
                        for (int ti = 0; ti < n; ti++)
                        {
                            // Neighbouring corners are skipped because ApplyVertexSplit would
                            // refuse them.
                            if (ti == vi || (ti + 1) % n == vi || (vi + 1) % n == ti) continue;
                            if (V[vi].P.DistanceTo(V[ti].P) > tol * 8.0) continue;
                            SplitEvent selfSplit = new SplitEvent(srcLoop, srcLoop, V[vi], V[ti], 0.0, true);
                            // The apply step gets 2 tol, so its own distance checks accept wider
                            // gaps than the 8 tol used to find this pair.
                            if (ApplyRegionEvent(loops, selfSplit, tol * 2.0)) return true;
                        }
                    }
                    for (int tli = 0; tli < loops.Count; tli++)
                    {
                        WaveLoop targetLoop = loops[tli];
                        List<WaveVertex> tv = targetLoop.Vertices;
                        bool sameLoop = object.ReferenceEquals(srcLoop, targetLoop);
                        // A corner is tried against edges of its own loop only when it is reflex,
                        // as in FindNextRegionEvent.
                        if (sameLoop && !isReflex) continue;
                        for (int ti = 0; ti < tv.Count; ti++)
                        {
                            int ti2 = (ti + 1) % tv.Count;
                            if (sameLoop && (ti == vi || ti2 == vi)) continue;
                            double u;
                            if (!PointOnSegment(V[vi].P, tv[ti].P, tv[ti2].P, tol * 8.0, true, out u)) continue;
                            SplitEvent split = new SplitEvent(srcLoop, targetLoop, V[vi], tv[ti], 0.0);
                            if (ApplyRegionEvent(loops, split, tol * 2.0)) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Total corner count over all loops; CalculateRegion uses it to tell whether an event
        /// changed anything.
        /// </summary>
        private static int CountWaveVertices(List<WaveLoop> loops)
        {
            int count = 0;
            for (int i = 0; i < loops.Count; i++) count += loops[i].Vertices.Count;
            return count;
        }

        /// <summary>
        /// Fastest corner speed over all loops, never below 1, used to turn eventTol into a time
        /// tolerance.
        /// </summary>
        private static double GetMaximumWaveSpeed(List<WaveLoop> loops)
        {
            double speed = 0.0;
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> V = loops[li].Vertices;
                for (int i = 0; i < V.Count; i++)
                    speed = Math.Max(speed, V[i].Velocity.Length);
            }
            // Keep the scale finite.
            if (double.IsNaN(speed) || double.IsInfinity(speed)) return 1.0;
            return Math.Max(1.0, speed);
        }

        /// <summary>
        /// Wraps each point in a new WaveVertex with the given reflex sign; ComputeVelocities sets
        /// the velocities later.
        /// </summary>
        private static List<WaveVertex> CloneVertices(List<Vec2> points, int reflexSign)
        {
            List<WaveVertex> result = new List<WaveVertex>(points.Count);
            for (int i = 0; i < points.Count; i++) result.Add(new WaveVertex(points[i], reflexSign));
            return result;
        }

        /// <summary>
        /// Cleans the loop list so that the next velocity step can work. Collinear and coincident
        /// corners are removed, loops with two corners are written out as one segment and dropped,
        /// and fold-back spikes are trimmed by ResolveNeedles. The list is rebuilt in place, so
        /// callers holding the same list see the result.
        /// </summary>
        private static void NormalizeWavefronts(List<WaveLoop> loops, List<Segment2> skeleton, double tol)
        {
            if (loops == null || loops.Count == 0) return;

            // A loop can become two points when the split geometry is itself the
            // degenerate skeleton.  Keep that connector, but do not keep a
            // degenerate two-corner loop for further events.
            List<WaveLoop> next = new List<WaveLoop>();
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> v = loops[li].Vertices;
                if (v == null || v.Count == 0) continue;
                RemoveCollinearVertices(v, tol);
                // A loop left with a single corner matches neither branch and is dropped without
                // output.
                if (v.Count == 2) AddSegment(skeleton, v[0].P, v[1].P, tol);
                else if (v.Count >= 3) next.Add(loops[li]);
            }

            loops.Clear();
            loops.AddRange(next);
            // ResolveNeedles writes the trimmed spike tips to the skeleton and removes loops
            // reduced to two corners.
            ResolveNeedles(loops, skeleton, tol);

            // Trimming spikes can leave new straight runs or two-corner loops, so the same
            // cleaning runs once more.
            next = new List<WaveLoop>();
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> v = loops[li].Vertices;
                RemoveCollinearVertices(v, tol);
                if (v.Count == 2) AddSegment(skeleton, v[0].P, v[1].P, tol);
                else if (v.Count >= 3) next.Add(loops[li]);
            }
            loops.Clear();
            loops.AddRange(next);
        }

        /// <summary>
        /// Sets each corner's velocity so that both neighbouring edges move along their right-hand
        /// normals at unit speed, which means v solves v·np = 1 and v·nn = 1. It stops with a
        /// message, leaving velocities partly updated, when an edge is no longer than tol or a
        /// corner is flat or folded.
        /// </summary>
        private static bool ComputeVelocities(List<WaveLoop> loops, double tol, out string error)
        {
            error = null;
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> V = loops[li].Vertices;
                if (V.Count < 3) continue; // Leave the degenerate loop for ResolveNeedles.

                for (int i = 0; i < V.Count; i++)
                {
                    Vec2 prev = V[(i + V.Count - 1) % V.Count].P;
                    Vec2 cur = V[i].P;
                    Vec2 next = V[(i + 1) % V.Count].P;
                    Vec2 ep = cur - prev;
                    Vec2 en = next - cur;
                    double lp = ep.Length, ln = en.Length;
                    // Unit edge directions are needed below, so an edge at or below tol stops the
                    // calculation.
                    if (lp <= tol || ln <= tol)
                    {
                        error = "A wavefront edge became too short to calculate its corner velocity.";
                        return false;
                    }
                    ep /= lp; en /= ln;
                    // Right-hand normals of the incoming and outgoing edge.
                    Vec2 np = new Vec2(ep.Y, -ep.X);
                    Vec2 nn = new Vec2(en.Y, -en.X);
                    double det = Vec2.Cross(np, nn);
                    // Perpendicular corners move along the sum of both edge normals;
                    // other corners follow the bisector intersection of the offset lines.
                    if (Math.Abs(Vec2.Dot(np, nn)) <= ORTHO_DOT_EPS)
                    {
                        // Example: np (0,1) and nn (1,0) give (1,1), a speed of about 1.414, which
                        // still moves each edge by exactly one unit per unit time.
                        V[i].Velocity = np + nn;
                    }
                    else
                    {
                        // det near zero means the two normals are parallel or opposite: a corner
                        // that goes straight on or folds back, neither of which has a unique
                        // velocity.
                        if (Math.Abs(det) <= 1e-15)
                        {
                            error = "A wavefront corner remains flat or needle-shaped after wavefront normalization.";
                            return false;
                        }
                        // Cramer's rule for v·np = 1 and v·nn = 1; det is the sine of the angle
                        // between the two normals.
                        V[i].Velocity = new Vec2((nn.Y - np.Y) / det, (np.X - nn.X) / det);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Event search for the single-ring case. For each loop, one pass refreshes the edge cache,
        /// records the earliest edge collapse, marks reflex corners and tests each reflex corner
        /// against that loop's other edges. Loops are never tested against each other. It returns
        /// the earliest time and the split matching it, or null when a collapse comes first.
        /// </summary>
        private static bool FindNextEvent(List<WaveLoop> loops, double tol, double eventTol, bool orthogonal, out double bestTime, out SplitEvent bestSplit)
        {
            bestTime = double.PositiveInfinity;
            bestSplit = null;

            // Single pass: find best edge-collapse AND reflex-vertex-split candidates.
            // Pre-compute per-loop edge normals and per-vertex reflex flags once, then
            // share across both candidate types.

            for (int li = 0; li < loops.Count; li++)
            {
                WaveLoop loop = loops[li];
                List<WaveVertex> V = loop.Vertices;
                int n = V.Count;
                // Loops below three corners have no edges to collapse or split.
                if (n < 3) continue;

                // Build edge cache — compute normal once per edge
                WaveEdgeInfo[] ec = loop.EdgeCache;
                if (ec == null || ec.Length != n) { ec = new WaveEdgeInfo[n]; loop.EdgeCache = ec; }
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    Vec2 e = V[j].P - V[i].P;
                    double el = e.Length;
                    Vec2 tan = (el > 1e-30) ? (e / el) : new Vec2(0, 0);
                    Vec2 nin = new Vec2(tan.Y, -tan.X);
                    ec[i] = new WaveEdgeInfo(el, tan, nin, Vec2.Dot(nin, V[i].P));

                    // Edge-collapse candidate for this edge
                    double dt;
                    if (el <= eventTol) dt = 0.0;
                    else
                    {
                        // Example: an edge of length 4 whose ends close at relative speed 2 along
                        // it collapses after dt 2; edges that are not shortening are skipped.
                        double shrink = -Vec2.Dot(V[j].Velocity - V[i].Velocity, tan);
                        if (shrink <= 1e-14) continue;
                        dt = el / shrink;
                    }
                    if (dt >= -eventTol && dt < bestTime)
                    {
                        bestTime = Math.Max(0.0, dt);
                        bestSplit = null;
                    }
                }

                // Identify reflex vertices for this loop (once)
                bool[] reflex = loop.ReflexCache;
                if (reflex == null || reflex.Length != n) { reflex = new bool[n]; loop.ReflexCache = reflex; }
                for (int k = 0; k < n; k++)
                {
                    reflex[k] = false;
                    int prev = (k - 1 + n) % n;
                    Vec2 e0 = V[k].P - V[prev].P;
                    Vec2 e1 = V[(k + 1) % n].P - V[k].P;
                    double l0 = e0.Length, l1 = e1.Length;
                    if (l0 <= tol || l1 <= tol) continue;
                    // Loops here are clockwise, so a left turn (positive cross) is a reflex
                    // corner; the limit is ANG_EPS scaled by both edge lengths.
                    reflex[k] = Vec2.Cross(e0, e1) > ANG_EPS * l0 * l1;
                }

                // Reflex-vertex split candidates against every wavefront edge
                for (int k = 0; k < n; k++)
                {
                    if (!reflex[k]) continue;
                    Vec2 apex0 = V[k].P;
                    Vec2 apexVel = V[k].Velocity;

                    for (int ti = 0; ti < n; ti++)
                    {
                        int ti2 = (ti + 1) % n;
                        // The reflex corner's own two edges are not targets.
                        if (ti == k || ti2 == k) continue;

                        WaveEdgeInfo edge = ec[ti];
                        if (edge.Length <= tol) continue;

                        Vec2 nIn = edge.Inward;
                        Vec2 a0 = V[ti].P;

                        // Signed distance of the apex from the edge line, positive on the side the
                        // edge advances toward; the split time is this gap divided by the closing
                        // speed.
                        double d0 = Vec2.Dot(nIn, apex0) - edge.LineC;
                        double shrink = 1.0 - Vec2.Dot(nIn, apexVel);

                        // Grazing: apex already on the edge line, on the edge or at one of its ends
                        bool grazing = Math.Abs(d0) <= eventTol &&
                                       (PointOnMovingEdge(apex0, a0, V[ti2].P, edge.Tangent, eventTol, false) ||
                                        apex0.DistanceTo(a0) <= eventTol * 4.0 ||
                                        apex0.DistanceTo(V[ti2].P) <= eventTol * 4.0);

                        double dt;
                        if (grazing) dt = 0.0;
                        else
                        {
                            // A non-grazing apex must be more than tol ahead of the line and
                            // approaching it, or it never reaches this edge.
                            if (shrink <= 1e-14 || d0 <= tol) continue;
                            dt = d0 / shrink;
                        }
                        if (dt < -eventTol) continue;

                        double speedMax = Math.Max(apexVel.Length,
                            Math.Max(V[ti].Velocity.Length, V[ti2].Velocity.Length));
                        double candidateTol = eventTol / Math.Max(1.0, speedMax);
                        // Candidates more than candidateTol after the best time are discarded; the
                        // tolerance is eventTol divided by the fastest involved corner speed,
                        // taken as at least 1.
                        if (dt > bestTime + candidateTol) continue;

                        // Verify contact at candidate time
                        Vec2 apexAt = apex0 + apexVel * dt;
                        Vec2 a0At = a0 + V[ti].Velocity * dt;
                        Vec2 a1At = V[ti2].P + V[ti2].Velocity * dt;

                        bool useVertexSplit = false;
                        WaveVertex splitTarget = V[ti];
                        // The apex must lie strictly inside the moved edge; otherwise only a
                        // near-hit at one end is kept, as a split at that corner.
                        if (!PointOnMovingEdge(apexAt, a0At, a1At, edge.Tangent, eventTol * 4.0, true))
                        {
                            double distA0 = apexAt.DistanceTo(a0At);
                            double distA1 = apexAt.DistanceTo(a1At);
                            double vertexTol = eventTol * 4.0;
                            if (distA0 <= vertexTol || distA1 <= vertexTol)
                            {
                                int tgtVi = distA0 <= distA1 ? ti : ti2;
                                // Corners equal or adjacent to the reflex corner cannot be split
                                // targets.
                                if (tgtVi == k || (tgtVi + 1) % n == k || (k + 1) % n == tgtVi)
                                    continue;
                                splitTarget = V[tgtVi];
                                useVertexSplit = true;
                            }
                            else
                                continue;
                        }

                        if (dt < bestTime) bestTime = Math.Max(0.0, dt);
                        SplitEvent ev = new SplitEvent(loop, V[k], splitTarget, Math.Max(0.0, dt), useVertexSplit);
                        // A near-tie is replaced by the later candidate.
                        if (bestSplit == null || dt <= bestSplit.Time + candidateTol)
                            bestSplit = ev;
                    }
                }
            }

            return !double.IsInfinity(bestTime) && !double.IsNaN(bestTime);
        }

        /// <summary>
        /// Tests whether p lies on the moving segment a-b using the edge's tangent, which stays
        /// fixed because edges move parallel to themselves. offLine is the perpendicular distance,
        /// since the tangent is a unit vector. With interior true, points within tol of either end
        /// are excluded; with false, the whole edge plus PARAM_EPS counts.
        /// </summary>
        private static bool PointOnMovingEdge(Vec2 p, Vec2 a, Vec2 b, Vec2 tangent, double tol, bool interior)
        {
            Vec2 ap = p - a;
            double offLine = Math.Abs(Vec2.Cross(tangent, ap));
            if (offLine > tol) return false;
            // denom is the current edge length along the tangent; an edge whose length is within
            // tol of zero cannot be hit.
            double denom = Vec2.Dot(b - a, tangent);
            if (Math.Abs(denom) <= tol) return false;
            double s = Vec2.Dot(ap, tangent);
            double u = s / denom;
            // Example: interior test with denom 2 and tol 0.01 gives margin 0.005, so u must lie
            // strictly between 0.005 and 0.995.
            double margin = interior ? Math.Max(PARAM_EPS, tol / Math.Abs(denom)) : -PARAM_EPS;
            return u > margin && u < 1.0 - margin;
        }

        /// <summary>
        /// Moves every corner by velocity times dt and appends each path as a skeleton segment,
        /// leaving out paths within tol. Velocities are left as they are for the next pass to
        /// recompute.
        /// </summary>
        private static void AdvanceAll(List<WaveLoop> loops, double dt, List<Segment2> skeleton, double tol)
        {
            // With a zero step no corner moves and nothing is written.
            if (dt <= 0.0) return;
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> V = loops[li].Vertices;
                for (int i = 0; i < V.Count; i++)
                {
                    Vec2 a = V[i].P;
                    Vec2 b = a + V[i].Velocity * dt;
                    AddSegment(skeleton, a, b, tol);
                    V[i].P = b;
                }
            }
        }

        /// <summary>
        /// Merges each run of consecutive edges at or below tol into one corner at the mean
        /// position of the run's corners, and returns whether anything collapsed. Rebuilt loops are
        /// cleaned of collinear corners; two remaining corners become a skeleton segment and fewer
        /// are dropped. The loop list is replaced in place.
        /// </summary>
        private static bool CollapseAll(List<WaveLoop> loops, List<Segment2> skeleton, double tol)
        {
            bool changed = false;
            List<WaveLoop> next = new List<WaveLoop>();
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> old = loops[li].Vertices;
                int n = old.Count;
                if (n < 3) continue;
                bool[] collapse = new bool[n];
                int collapseCount = 0;
                for (int i = 0; i < n; i++)
                {
                    // collapse[i] marks the edge from corner i to corner i+1.
                    if (old[i].P.DistanceTo(old[(i + 1) % n].P) <= tol)
                    {
                        collapse[i] = true;
                        collapseCount++;
                    }
                }

                if (collapseCount == 0)
                {
                    next.Add(loops[li]);
                    continue;
                }

                changed = true;
                // When every edge is short, the whole loop is one point, so it is dropped without
                // writing a segment.
                if (collapseCount == n)
                {
                    // The complete wavefront collapses to one middle point.
                    continue;
                }

                // Since not every edge collapsed, some edge is not short; the walk starts just
                // after the first such edge.
                int start = 0;
                while (start < n && collapse[start]) start++;
                // Corner first is not the end of a short edge, so no run of short edges is cut in
                // two at the wraparound. Example: with edges 2 and 3 short in a six-corner loop,
                // start is 0, and corners 2, 3 and 4 become one corner at their mean.
                int first = (start + 1) % n;
                bool[] used = new bool[n];
                int usedCount = 0;
                List<WaveVertex> rv = new List<WaveVertex>();
                int current = first;
                while (usedCount < n)
                {
                    if (used[current]) { current = (current + 1) % n; continue; }
                    // Corners that do not start a short edge are kept as the same objects, so
                    // events holding them can still find them.
                    if (!collapse[current]) { used[current] = true; usedCount++; rv.Add(old[current]); current = (current + 1) % n; continue; }

                    Vec2 sum = new Vec2(0, 0);
                    int count = 0;
                    // Collects the run's corners; the loop stops at the first corner whose
                    // outgoing edge is not short.
                    while (!used[current] && collapse[current])
                    {
                        used[current] = true; usedCount++;
                        sum += old[current].P; count++;
                        current = (current + 1) % n;
                    }
                    // That corner is the last end point of the run, and it joins the mean unless
                    // it was already used.
                    if (!used[current]) { used[current] = true; usedCount++; sum += old[current].P; count++; }
                    // The merged corner gets the loop's orientation sign, so it can be reflex
                    // later.
                    int sign = loops[li].Clockwise ? 1 : -1;
                    if (count > 0) rv.Add(new WaveVertex(sum / count, sign));
                    current = (current + 1) % n;
                }

                // Averaging can leave corners in line or on top of each other, so they are cleaned
                // before the loop is kept.
                RemoveCollinearVertices(rv, tol);
                if (rv.Count == 2) AddSegment(skeleton, rv[0].P, rv[1].P, tol);
                else if (rv.Count >= 3) next.Add(new WaveLoop(rv, loops[li].Clockwise));
            }
            loops.Clear();
            loops.AddRange(next);
            return changed;
        }

        /// <summary>
        /// Removes fold-back spikes, meaning corners b whose neighbours run back along almost the
        /// same line. The part of the spike beyond the return corner c is written to the skeleton,
        /// b is deleted, and c is deleted too if it lands on a. The scan restarts after each
        /// removal, at most 10000 times per loop, and loops left with two corners become a segment.
        /// </summary>
        private static bool ResolveNeedles(List<WaveLoop> loops, List<Segment2> skeleton, double tol)
        {
            bool changed = false;
            List<WaveLoop> next = new List<WaveLoop>();
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> v = loops[li].Vertices;
                bool restart = true;
                int guard = 0;
                while (restart && v.Count >= 3 && guard++ < 10000)
                {
                    restart = false;
                    int n = v.Count;
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        int k = (i + 2) % n;
                        WaveVertex a = v[i], b = v[j], c = v[k];
                        Vec2 ab = b.P - a.P;
                        Vec2 bc = c.P - b.P;
                        double lab = ab.Length, lbc = bc.Length;
                        if (lab <= tol || lbc <= tol) continue;
                        Vec2 u = ab / lab, w = bc / lbc;
                        double cross = Math.Abs(Vec2.Cross(u, w));
                        // The angle limit shrinks as the shorter edge grows: with tol 1e-9 and a
                        // shorter edge of 0.5 it is 1.6e-8, and it is always kept between 1e-10
                        // and 1e-7.
                        double angleTol = Math.Max(1e-10, Math.Min(1e-7, tol * 8.0 / Math.Max(tol, Math.Min(lab, lbc))));
                        // Only nearly parallel edges pointing in opposite directions form a spike;
                        // corners that go straight on are left to the collinear removal.
                        if (cross > angleTol || Vec2.Dot(u, w) >= 0.0) continue;
                        // c must also lie within 8 tol of the line through a and b, not just run
                        // parallel to it.
                        if (Math.Abs(Vec2.Cross(u, c.P - a.P)) > tol * 8.0) continue;

                        // Example: a (0,0), b (5,0), c (2,0) give proj 2 and s 2, so the tip from
                        // (2,0) to (5,0) is written and b is dropped, joining a straight to c.
                        double proj = Vec2.Dot(c.P - a.P, u);
                        double s = Math.Max(0.0, Math.Min(lab, proj));
                        if (lab - s > tol) AddSegment(skeleton, a.P + u * s, b.P, tol);
                        v.RemoveAt(j);
                        // When c returns onto a, the spike is a full fold and c is removed as
                        // well.
                        if (a.P.DistanceTo(c.P) <= tol)
                        {
                            int idxC = v.IndexOf(c);
                            if (idxC >= 0) v.RemoveAt(idxC);
                        }
                        changed = true;
                        // Indices shift after a removal, so the scan restarts from the beginning.
                        restart = true;
                        break;
                    }
                }

                if (v.Count == 2) AddSegment(skeleton, v[0].P, v[1].P, tol);
                else if (v.Count >= 3) next.Add(loops[li]);
            }
            loops.Clear();
            loops.AddRange(next);
            return changed;
        }

        /// <summary>
        /// Splits one loop where a reflex corner touches one of its edges, and both new loops start
        /// at a fresh corner at the contact. The first runs from after the reflex corner to the
        /// edge start, the second from the edge end to before the reflex corner, and the reflex
        /// corner itself is dropped. Vertex targets go to ApplyVertexSplit. It returns false
        /// without changes when the event no longer fits.
        /// </summary>
        private static bool ApplySplit(List<WaveLoop> loops, SplitEvent ev, double tol)
        {
            if (ev.TargetIsVertex) return ApplyVertexSplit(loops, ev, tol);

            int loopIndex = loops.IndexOf(ev.Loop);
            if (loopIndex < 0) return false;
            List<WaveVertex> V = ev.Loop.Vertices;
            int split = V.IndexOf(ev.Reflex);
            int e0 = V.IndexOf(ev.TargetStart);
            // The target edge must not start or end at the reflex corner.
            if (split < 0 || e0 < 0 || split == e0 || (e0 + 1) % V.Count == split) return false;

            Vec2 contact = ev.Reflex.P;
            double u;
            // At 8 tol, the reflex corner must still lie strictly inside the target edge.
            if (!PointOnSegment(contact, V[e0].P, V[(e0 + 1) % V.Count].P, tol * 8.0, true, out u)) return false;

            List<WaveVertex> a = new List<WaveVertex>();
            List<WaveVertex> b = new List<WaveVertex>();
            int sign = ev.Loop.Clockwise ? 1 : -1;

            // Example: eight corners, reflex corner 2 and edge from 5 to 6 give a = c, 3, 4, 5 and
            // b = c, 6, 7, 0, 1.
            a.Add(new WaveVertex(contact, sign));
            int i = (split + 1) % V.Count;
            int guard = 0;
            while (guard++ < V.Count)
            {
                a.Add(V[i]);
                if (i == e0) break;
                i = (i + 1) % V.Count;
            }

            b.Add(new WaveVertex(contact, sign));
            i = (e0 + 1) % V.Count;
            int stop = (split + V.Count - 1) % V.Count;
            guard = 0;
            while (guard++ < V.Count)
            {
                b.Add(V[i]);
                if (i == stop) break;
                i = (i + 1) % V.Count;
            }

            if (a.Count < 3 || b.Count < 3) return false;
            // Inserting b and then a at the same index leaves a first, in the parent loop's place.
            loops.RemoveAt(loopIndex);
            loops.Insert(loopIndex, new WaveLoop(b, ev.Loop.Clockwise));
            loops.Insert(loopIndex, new WaveLoop(a, ev.Loop.Clockwise));
            return true;
        }

        /// <summary>
        /// Splits one loop where a reflex corner meets another corner of the same loop. Both
        /// corners are replaced by one contact at their midpoint, which starts both child loops. It
        /// needs at least four corners and a non-adjacent pair no more than 16 tol apart.
        /// </summary>
        private static bool ApplyVertexSplit(List<WaveLoop> loops, SplitEvent ev, double tol)
        {
            int loopIndex = loops.IndexOf(ev.Loop);
            if (loopIndex < 0) return false;
            List<WaveVertex> V = ev.Loop.Vertices;
            int srcIdx = V.IndexOf(ev.Reflex);
            int tgtIdx = V.IndexOf(ev.TargetStart);
            int n = V.Count;
            if (srcIdx < 0 || tgtIdx < 0 || n < 4 || srcIdx == tgtIdx || (srcIdx + 1) % n == tgtIdx || (tgtIdx + 1) % n == srcIdx) return false;

            Vec2 contact = (V[srcIdx].P + V[tgtIdx].P) * 0.5;
            if (V[srcIdx].P.DistanceTo(V[tgtIdx].P) > tol * 16.0) return false;

            int sign = ev.Loop.Clockwise ? 1 : -1;
            List<WaveVertex> loopA = new List<WaveVertex>();
            // Example: eight corners, reflex 1 and target 5 give loopA = c, 2, 3, 4 and loopB = c,
            // 6, 7, 0.
            loopA.Add(new WaveVertex(contact, sign));
            int i = (srcIdx + 1) % n;
            int g = 0;
            while (i != tgtIdx && g++ < n) { loopA.Add(V[i]); i = (i + 1) % n; }

            List<WaveVertex> loopB = new List<WaveVertex>();
            loopB.Add(new WaveVertex(contact, sign));
            i = (tgtIdx + 1) % n;
            g = 0;
            while (i != srcIdx && g++ < n) { loopB.Add(V[i]); i = (i + 1) % n; }

            if (loopA.Count < 3 || loopB.Count < 3) return false;
            loops.RemoveAt(loopIndex);
            loops.Insert(loopIndex, new WaveLoop(loopB, ev.Loop.Clockwise));
            loops.Insert(loopIndex, new WaveLoop(loopA, ev.Loop.Clockwise));
            return true;
        }

        /// <summary>
        /// Single-ring fallback for a pass that accepted no event: looks for a reflex corner
        /// already lying inside another edge of its loop within tol and splits there at once,
        /// returning after the first success.
        /// </summary>
        private static bool TryImmediateSplit(List<WaveLoop> loops, double tol)
        {
            for (int li = 0; li < loops.Count; li++)
            {
                List<WaveVertex> V = loops[li].Vertices;
                int n = V.Count;
                for (int i = 0; i < n; i++)
                {
                    Vec2 e0 = (V[i].P - V[(i + n - 1) % n].P).Normalized();
                    Vec2 e1 = (V[(i + 1) % n].P - V[i].P).Normalized();
                    // A left turn on a clockwise loop is reflex, as in FindNextEvent, here tested
                    // on unit directions.
                    if (Vec2.Cross(e0, e1) <= ANG_EPS) continue; // not reflex

                    for (int j = 0; j < n; j++)
                    {
                        int k = (j + 1) % n;
                        if (j == i || k == i) continue;
                        double u;
                        if (!PointOnSegment(V[i].P, V[j].P, V[k].P, tol, true, out u)) continue;
                        SplitEvent ev = new SplitEvent(loops[li], V[i], V[j], 0.0);
                        // ApplySplit gets 2 tol, so its 8-times check accepts the contact up to 16
                        // tol from the edge.
                        if (ApplySplit(loops, ev, tol * 2.0)) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Overload for callers that need only the yes-or-no answer.
        /// </summary>
        private static bool PointOnSegment(Vec2 p, Vec2 a, Vec2 b, double tol, bool interior)
        {
            double ignored;
            return PointOnSegment(p, a, b, tol, interior, out ignored);
        }

        /// <summary>
        /// Tests whether p lies within tol of segment a-b. With interior true, p's projection must
        /// stay more than tol (and at least PARAM_EPS) from both ends; with false, the whole
        /// segment plus PARAM_EPS counts. u is the projection parameter, 0 at a and 1 at b.
        /// </summary>
        private static bool PointOnSegment(Vec2 p, Vec2 a, Vec2 b, double tol, bool interior, out double u)
        {
            Vec2 d = b - a;
            double len2 = d.LengthSquared;
            u = 0.0;
            // A segment of length tol or less has no usable direction.
            if (len2 <= tol * tol) return false;
            u = Vec2.Dot(p - a, d) / len2;
            // Example: interior test, length 10 and tol 0.01 give a margin of 0.001, so p must
            // project between 0.01 and 9.99 units along the segment.
            double margin = interior ? Math.Max(PARAM_EPS, tol / Math.Sqrt(len2)) : -PARAM_EPS;
            if (u <= margin || u >= 1.0 - margin) return false;
            Vec2 q = a + d * u;
            return p.DistanceTo(q) <= tol;
        }

        /// <summary>
        /// Appends a segment unless its ends are within tol, which keeps the paths of corners that
        /// barely moved out of the result.
        /// </summary>
        private static void AddSegment(List<Segment2> list, Vec2 a, Vec2 b, double tol)
        {
            if (a.DistanceTo(b) <= tol) return;
            list.Add(new Segment2(a, b));
        }

        /// <summary>
        /// Final pass over a segment list: collinear pieces are joined, then segments are cut where
        /// they cross. It works with ten times tol, at least 1e-10, and leaves lists with fewer
        /// than two segments as they are.
        /// </summary>
        public static void FinalizeSegments(List<Segment2> segments, double tol)
        {
            if (segments == null || segments.Count < 2) return;
            double finalTol = Math.Max(tol * 10.0, 1e-10);
            // Merging first means crossings are found on whole joined segments rather than on
            // their pieces.
            MergeCollinearConnectedSegments(segments, finalTol);
            SplitSegmentsAtIntersections(segments, finalTol);
        }

        /// <summary>
        /// Cuts every segment at interior crossings with others. Segments are sorted by smallest X,
        /// so each one is compared only with those whose X range can overlap. Parallel and
        /// collinear pairs are not cut, and neither are touches at a segment's end. Pieces at or
        /// below tol are dropped, and the list is replaced in place.
        /// </summary>
        private static void SplitSegmentsAtIntersections(List<Segment2> segments, double tol)
        {
            if (segments == null || segments.Count < 2) return;
            double finalTol = Math.Max(tol, 1e-10);
            int count = segments.Count;
            List<double>[] cuts = new List<double>[count];
            List<int> sorted = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                cuts[i] = new List<double>();
                cuts[i].Add(0.0);
                cuts[i].Add(1.0);
                sorted.Add(i);
            }
            // The sweep relies on this order: once a segment starts beyond the current one's right
            // end, every later one does too.
            sorted.Sort((ia, ib) =>
            {
                Segment2 a = segments[ia];
                Segment2 b = segments[ib];
                double minax = Math.Min(a.A.X, a.B.X);
                double minbx = Math.Min(b.A.X, b.B.X);
                int cmp = minax.CompareTo(minbx);
                if (cmp != 0) return cmp;
                return Math.Min(a.A.Y, a.B.Y).CompareTo(Math.Min(b.A.Y, b.B.Y));
            });

            for (int outer = 0; outer < sorted.Count; outer++)
            {
                int idx = sorted[outer];
                Segment2 s = segments[idx];
                Vec2 adx = s.B - s.A;
                double aLen = adx.Length;
                if (aLen <= finalTol) continue;

                double aMinX = Math.Min(s.A.X, s.B.X), aMaxX = Math.Max(s.A.X, s.B.X);
                double aMinY = Math.Min(s.A.Y, s.B.Y), aMaxY = Math.Max(s.A.Y, s.B.Y);

                for (int ib = outer + 1; ib < sorted.Count; ib++)
                {
                    int jIdx = sorted[ib];
                    Segment2 other = segments[jIdx];
                    double bMinX = Math.Min(other.A.X, other.B.X);
                    // Break rather than continue, which is valid because of the sort by smallest
                    // X.
                    if (bMinX > aMaxX + finalTol) break;
                    double bMaxX = Math.Max(other.A.X, other.B.X);
                    double bMinY = Math.Min(other.A.Y, other.B.Y);
                    double bMaxY = Math.Max(other.A.Y, other.B.Y);
                    if (bMaxX < aMinX - finalTol || bMaxY < aMinY - finalTol || bMinY > aMaxY + finalTol) continue;

                    Vec2 bdx = other.B - other.A;
                    double bLen = bdx.Length;
                    if (bLen <= finalTol) continue;
                    double cross = Vec2.Cross(adx, bdx);
                    double angleTol = 1e-14 * aLen * bLen;
                    // A cross product near zero relative to both lengths means the segments are
                    // parallel, with no single crossing point.
                    if (Math.Abs(cross) <= angleTol) continue;

                    Vec2 d = other.A - s.A;
                    // Parameters of the crossing along each segment, 0 at A and 1 at B. Example:
                    // (0,0)-(2,0) and (1,-1)-(1,1) give cross 4 and ta = tb = 0.5, so both are cut
                    // in half.
                    double ta = Vec2.Cross(d, bdx) / cross;
                    double tb = Vec2.Cross(d, adx) / cross;

                    // Parameter tolerance from distance: finalTol over length, times 4, kept
                    // between 1e-12 and 1e-6.
                    double cTolU = Math.Max(1e-12, Math.Min(1e-6, finalTol / aLen * 4.0));
                    double cTolV = Math.Max(1e-12, Math.Min(1e-6, finalTol / bLen * 4.0));
                    if (ta < -cTolU || ta > 1.0 + cTolU || tb < -cTolV || tb > 1.0 + cTolV) continue;

                    if (ta < 0.0) ta = 0.0; else if (ta > 1.0) ta = 1.0;
                    if (tb < 0.0) tb = 0.0; else if (tb > 1.0) tb = 1.0;
                    Vec2 pA = s.A + adx * ta;
                    Vec2 pB = other.A + bdx * tb;
                    // The two clamped points can differ slightly, so their midpoint is used and
                    // its parameters recomputed, which makes both segments cut at the same place.
                    Vec2 hit = (pA + pB) * 0.5;
                    double na = Vec2.Dot(hit - s.A, adx) / (aLen * aLen);
                    double nb = Vec2.Dot(hit - other.A, bdx) / (bLen * bLen);
                    // Only cuts strictly inside a segment are stored, since a crossing at an end
                    // already shares that point.
                    if (na > cTolU && na < 1.0 - cTolU) cuts[idx].Add(na);
                    if (nb > cTolV && nb < 1.0 - cTolV) cuts[jIdx].Add(nb);
                }
            }

            List<Segment2> output = new List<Segment2>(segments.Count * 2);
            for (int i = 0; i < count; i++)
            {
                Segment2 s = segments[i];
                Vec2 d = s.B - s.A;
                double len = d.Length;
                if (len <= finalTol) continue;

                List<double> values = cuts[i];
                // The cut list always holds 0 and 1, so after sorting it gives the pieces in order
                // from A to B.
                values.Sort();
                double prev = values[0];
                for (int k = 1; k < values.Count; k++)
                {
                    double curr = values[k];
                    double cutTol = Math.Max(1e-12, Math.Min(1e-6, finalTol / len * 2.0));
                    // A cut within cutTol of the previous one is skipped, so near-duplicate
                    // crossings make a single cut.
                    if (curr - prev <= cutTol) continue;
                    Vec2 p0 = s.A + d * prev, p1 = s.A + d * curr;
                    if (p0.DistanceTo(p1) > finalTol) output.Add(new Segment2(p0, p1));
                    prev = curr;
                }
                // The last piece ends exactly at B; it only adds something when the cut at 1 was
                // skipped as too close.
                Vec2 pLast = s.A + d * prev;
                if (pLast.DistanceTo(s.B) > finalTol) output.Add(new Segment2(pLast, s.B));
            }
            segments.Clear();
            segments.AddRange(output);
        }

        /// <summary>
        /// Joins segments that lie on one line and overlap or meet within tol. Segments are grouped
        /// by quantized direction, ordered by line offset and clustered by collinearity with each
        /// cluster's first segment. Each cluster's intervals are then swept into merged segments on
        /// that first segment's line. Segments at or below tol disappear, and output ends follow
        /// the canonical direction. Whether other segments meet at a joined point is not checked.
        /// </summary>
        private static void MergeCollinearConnectedSegments(List<Segment2> segments, double tol)
        {
            if (segments == null || segments.Count < 2) return;
            double finalTol = Math.Max(tol, 1e-10);
            Dictionary<DirectionKey, List<SegmentWorkItem>> groups = new Dictionary<DirectionKey, List<SegmentWorkItem>>();

            for (int i = 0; i < segments.Count; i++)
            {
                Segment2 s = segments[i];
                Vec2 d = s.B - s.A;
                double len = d.Length;
                if (len <= finalTol) continue;
                Vec2 unit = d / len;
                // Directions point toward +X, or +Y when vertical (X within ORTHO_DOT_EPS, so the
                // sign of a rounding error in X does not matter), so a segment and its reverse
                // share a key.
                if (Math.Abs(unit.X) <= ORTHO_DOT_EPS ? unit.Y < 0.0 : unit.X < 0.0) unit = unit * -1.0;

                // Quantizing to steps of ORTHO_DOT_EPS makes near-equal directions share a key;
                // for example, (1,0) gives key (100000000, 0). Directions that round to
                // neighbouring keys fall into different groups and are not joined.
                long kx = (long)Math.Round(unit.X / ORTHO_DOT_EPS);
                long ky = (long)Math.Round(unit.Y / ORTHO_DOT_EPS);
                DirectionKey key = new DirectionKey(kx, ky);
                Vec2 normal = new Vec2(-unit.Y, unit.X);
                SegmentWorkItem item = new SegmentWorkItem();
                item.Direction = unit;
                item.Normal = normal;
                item.Anchor = s.A;
                item.EndAnchor = s.B;
                // Offset is the signed distance of the segment's line from the origin along the
                // left normal, so collinear segments share it.
                item.Offset = Vec2.Dot(normal, s.A);
                // MinT and MaxT give the segment's extent along its direction, which turns it into
                // a one-dimensional interval.
                item.MinT = Math.Min(Vec2.Dot(unit, s.A), Vec2.Dot(unit, s.B));
                item.MaxT = Math.Max(Vec2.Dot(unit, s.A), Vec2.Dot(unit, s.B));
                item.Length = len;

                List<SegmentWorkItem> bucket;
                if (!groups.TryGetValue(key, out bucket))
                {
                    bucket = new List<SegmentWorkItem>();
                    groups.Add(key, bucket);
                }
                bucket.Add(item);
            }

            List<Segment2> output = new List<Segment2>(segments.Count);
            foreach (KeyValuePair<DirectionKey, List<SegmentWorkItem>> pair in groups)
            {
                List<SegmentWorkItem> items = pair.Value;
                // Ordering by offset lets the clustering stop early once offsets differ by more
                // than tol; ties are ordered along the line.
                items.Sort((a, b) =>
                {
                    int cmp = a.Offset.CompareTo(b.Offset);
                    if (cmp != 0) return cmp;
                    return a.MinT.CompareTo(b.MinT);
                });

                List<SegmentCluster> clusters = new List<SegmentCluster>();
                for (int i = 0; i < items.Count; i++)
                {
                    SegmentWorkItem item = items[i];
                    SegmentCluster target = null;
                    for (int j = clusters.Count - 1; j >= 0; j--)
                    {
                        SegmentCluster c = clusters[j];
                        // Clusters are scanned newest first; since reference offsets only grow,
                        // once one is more than tol away, all older ones are too.
                        if (item.Offset - c.Reference.Offset > finalTol) break;
                        // Membership is tested against the cluster's first segment only, so error
                        // does not add up along a chain of slightly tilted segments.
                        if (AreCollinearWithinTolerance(c.Reference, item, finalTol))
                        {
                            target = c;
                            break;
                        }
                    }
                    if (target == null)
                    {
                        target = new SegmentCluster(item);
                        clusters.Add(target);
                    }
                    else target.Items.Add(item);
                }

                for (int c = 0; c < clusters.Count; c++)
                {
                    SegmentCluster cluster = clusters[c];
                    // Interval sweep: intervals sorted by start are joined while each starts
                    // within tol of the current end. Example: [0,1] and [1,3] merge to [0,3],
                    // while [0,1] and [2,3] stay apart.
                    cluster.Items.Sort((a, b) => a.MinT.CompareTo(b.MinT));
                    Vec2 direction = cluster.Reference.Direction;
                    Vec2 anchor = cluster.Reference.Anchor;
                    double anchorT = Vec2.Dot(direction, anchor);
                    double currentMin = cluster.Items[0].MinT;
                    double currentMax = cluster.Items[0].MaxT;

                    for (int i = 1; i < cluster.Items.Count; i++)
                    {
                        SegmentWorkItem item = cluster.Items[i];
                        if (item.MinT <= currentMax + finalTol)
                        {
                            if (item.MaxT > currentMax) currentMax = item.MaxT;
                        }
                        else
                        {
                            // A gap larger than tol closes the current run; its segment is written
                            // and a new run starts.
                            AddMergedInterval(output, direction, anchor, anchorT, currentMin, currentMax, finalTol);
                            currentMin = item.MinT;
                            currentMax = item.MaxT;
                        }
                    }
                    AddMergedInterval(output, direction, anchor, anchorT, currentMin, currentMax, finalTol);
                }
            }

            segments.Clear();
            segments.AddRange(output);
        }

        /// <summary>
        /// Tests a segment against a cluster reference: the directions must agree within an angle
        /// limit, and both of the segment's ends must lie within tol of the reference line.
        /// </summary>
        private static bool AreCollinearWithinTolerance(SegmentWorkItem reference, SegmentWorkItem item, double tol)
        {
            Vec2 aDir = reference.Direction;
            Vec2 bDir = item.Direction;
            double len = Math.Max(tol, Math.Min(reference.Length, item.Length));
            // Example: tol 1e-9 and a shorter length of 0.02 give 1e-7, the upper bound; a length
            // of 1 gives 2e-9.
            double angleTol = Math.Max(1e-10, Math.Min(1e-7, tol * 2.0 / len));
            if (Math.Abs(Vec2.Cross(aDir, bDir)) > angleTol) return false;

            Vec2 da = item.Anchor - reference.Anchor;
            Vec2 db = item.EndAnchor - reference.Anchor;
            // End distances are measured along the reference normal, that is, perpendicular to the
            // reference line.
            if (Math.Abs(Vec2.Dot(reference.Normal, da)) > tol) return false;
            if (Math.Abs(Vec2.Dot(reference.Normal, db)) > tol) return false;
            return true;
        }

        /// <summary>
        /// Rebuilds a merged interval as a segment on the reference line, where a parameter t maps
        /// to anchor + direction·(t - anchorT); intervals of tol or less are skipped.
        /// </summary>
        private static void AddMergedInterval(List<Segment2> output, Vec2 direction, Vec2 anchor, double anchorT, double minT, double maxT, double tol)
        {
            if (maxT - minT <= tol) return;
            output.Add(new Segment2(
                anchor + direction * (minT - anchorT),
                anchor + direction * (maxT - anchorT)));
        }

        /// <summary>
        /// Per-segment data for the merge: the canonical unit direction, its left normal, both
        /// original ends, the line offset, the extent along the direction and the length.
        /// </summary>
        private sealed class SegmentWorkItem
        {
            public Vec2 Direction;
            public Vec2 Normal;
            public Vec2 Anchor;
            public Vec2 EndAnchor;
            public double Offset;
            public double MinT;
            public double MaxT;
            public double Length;
        }

        /// <summary>
        /// A group of collinear segments. Reference is the first member, used for every membership
        /// test and as the line the merged output lies on.
        /// </summary>
        private sealed class SegmentCluster
        {
            public readonly SegmentWorkItem Reference;
            public readonly List<SegmentWorkItem> Items;

            public SegmentCluster(SegmentWorkItem first)
            {
                Reference = first;
                Items = new List<SegmentWorkItem>();
                Items.Add(first);
            }
        }

        /// <summary>
        /// Dictionary key for a quantized direction, equal when both components are equal.
        /// </summary>
        private struct DirectionKey : IEquatable<DirectionKey>
        {
            public readonly long X;
            public readonly long Y;
            public DirectionKey(long x, long y) { X = x; Y = y; }
            public bool Equals(DirectionKey other) { return X == other.X && Y == other.Y; }
            public override bool Equals(object obj) { return obj is DirectionKey && Equals((DirectionKey)obj); }
            /// <summary>
            /// Combines the truncated components; equal keys always give equal hashes, which is
            /// what the dictionary requires.
            /// </summary>
            public override int GetHashCode() { unchecked { return ((int)X * 397) ^ (int)Y; } }
        }

        /// <summary>
        /// Repeated points fall out of the collinear pass, because a zero-length edge marks its
        /// corner for removal.
        /// </summary>
        private static void RemoveDuplicatesAndCollinear(List<Vec2> p, double tol)
        {
            RemoveCollinearPoints(p, tol);
        }

        /// <summary>
        /// Removes corners that add no turn, in place: corners next to an edge of length tol or
        /// less, and corners where the path goes straight on within tolerance. A queue rechecks a
        /// corner's neighbours after it is removed. Removal stops when two corners remain, and the
        /// order of the survivors is kept.
        /// </summary>
        private static void RemoveCollinearPoints(List<Vec2> p, double tol)
        {
            int n = p.Count;
            if (n <= 2) return;
            int[] prev = new int[n], next = new int[n];
            bool[] alive = new bool[n];
            // A doubly linked ring over indices makes each removal constant time and keeps the
            // survivors' indices valid.
            Queue<int> q = new Queue<int>(n * 2);
            for (int i = 0; i < n; i++) { prev[i] = (i + n - 1) % n; next[i] = (i + 1) % n; alive[i] = true; q.Enqueue(i); }
            int aliveCount = n;
            while (q.Count > 0 && aliveCount > 2)
            {
                int i = q.Dequeue();
                if (!alive[i]) continue;
                int pi = prev[i], ni = next[i];
                Vec2 A = p[pi], B = p[i], C = p[ni];
                Vec2 uAB = B - A, uBC = C - B;
                double lAB = uAB.Length, lBC = uBC.Length;
                // A neighbouring edge of tol or less always removes the corner, which also removes
                // repeated points.
                bool collinear = lAB <= tol || lBC <= tol;
                if (!collinear)
                {
                    double lsum = Math.Max(1.0, lAB + lBC);
                    // Straight-on test: the cross product must be within tol times the summed
                    // lengths (at least 1), and the dot product must be positive so that a
                    // fold-back is kept. Example: (0,0), (1,1e-11), (2,0) with tol 1e-10 give a
                    // cross of 2e-11, below 2e-10, so the middle point goes.
                    collinear = Math.Abs(Vec2.Cross(uAB, uBC)) <= tol * lsum && Vec2.Dot(uAB, uBC) > 0.0;
                }
                if (!collinear) continue;
                alive[i] = false; aliveCount--;
                // Unlinking the corner and requeueing its neighbours lets a removal expose a new
                // collinear corner.
                next[pi] = ni; prev[ni] = pi;
                q.Enqueue(pi); q.Enqueue(ni);
            }
            // If nothing was removed, the list is left untouched.
            if (aliveCount == n) return;
            List<Vec2> result = new List<Vec2>(aliveCount);
            // Survivors are read by following next links from the first corner still alive.
            int s = 0;
            while (s < n && !alive[s]) s++;
            if (s < n)
            {
                int cur = s;
                do { result.Add(p[cur]); cur = next[cur]; } while (cur != s && result.Count < aliveCount);
            }
            p.Clear();
            p.AddRange(result);
        }

        /// <summary>
        /// Same queue-based removal as RemoveCollinearPoints, applied to wavefront corners. Kept
        /// corner objects are reused, so their velocities and any event references stay with them.
        /// Fold-back corners are left for ResolveNeedles.
        /// </summary>
        private static void RemoveCollinearVertices(List<WaveVertex> v, double tol)
        {
            int n = v.Count;
            if (n <= 2) return;
            int[] prev = new int[n], next = new int[n];
            bool[] alive = new bool[n];
            Queue<int> q = new Queue<int>(n * 2);
            for (int i = 0; i < n; i++) { prev[i] = (i + n - 1) % n; next[i] = (i + 1) % n; alive[i] = true; q.Enqueue(i); }
            int aliveCount = n;
            while (q.Count > 0 && aliveCount > 2)
            {
                int i = q.Dequeue();
                if (!alive[i]) continue;
                int pi = prev[i], ni = next[i];
                Vec2 a = v[pi].P, b = v[i].P, c = v[ni].P;
                Vec2 u = b - a, w = c - b;
                double lu = u.Length, lw = w.Length;
                bool collinear = lu <= tol || lw <= tol;
                if (!collinear)
                {
                    double lsum = Math.Max(1.0, lu + lw);
                    collinear = Math.Abs(Vec2.Cross(u, w)) <= tol * lsum && Vec2.Dot(u, w) > 0.0;
                }
                if (!collinear) continue;
                alive[i] = false; aliveCount--;
                next[pi] = ni; prev[ni] = pi;
                q.Enqueue(pi); q.Enqueue(ni);
            }
            if (aliveCount == n) return;
            List<WaveVertex> result = new List<WaveVertex>(aliveCount);
            int s = 0;
            while (s < n && !alive[s]) s++;
            if (s < n)
            {
                int cur = s;
                do { result.Add(v[cur]); cur = next[cur]; } while (cur != s && result.Count < aliveCount);
            }
            v.Clear();
            v.AddRange(result);
        }

        /// <summary>
        /// Shoelace sum giving twice the signed area, positive for counterclockwise order in a Y-up
        /// system. Example: (0,0), (1,0), (1,1), (0,1) give 2.
        /// </summary>
        private static double SignedArea2(List<Vec2> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++) s += Vec2.Cross(p[i], p[(i + 1) % p.Count]);
            return s;
        }

        /// <summary>
        /// Checks every pair of non-adjacent edges for crossing or touching within tol, after a box
        /// test with boxes widened by tol; any hit means the ring is not simple. The cost grows
        /// with the square of the corner count.
        /// </summary>
        private static bool IsSimple(List<Vec2> p, double tol)
        {
            int n = p.Count;
            double[] sMinX = new double[n], sMaxX = new double[n], sMinY = new double[n], sMaxY = new double[n];
            for (int s = 0; s < n; s++)
            {
                Vec2 p1 = p[s], p2 = p[(s + 1) % n];
                sMinX[s] = Math.Min(p1.X, p2.X) - tol;
                sMaxX[s] = Math.Max(p1.X, p2.X) + tol;
                sMinY[s] = Math.Min(p1.Y, p2.Y) - tol;
                sMaxY[s] = Math.Max(p1.Y, p2.Y) + tol;
            }
            for (int i = 0; i < n; i++)
            {
                Vec2 a = p[i], b = p[(i + 1) % n];
                for (int j = i + 1; j < n; j++)
                {
                    // Adjacent edges share a corner and are skipped; the last clause covers the
                    // pair made of the last and first edge.
                    if (j == i || j == (i + 1) % n || (j + 1) % n == i) continue;
                    if (sMaxX[i] < sMinX[j] || sMaxX[j] < sMinX[i] ||
                        sMaxY[i] < sMinY[j] || sMaxY[j] < sMinY[i])
                        continue;
                    if (SegmentsIntersect(a, b, p[j], p[(j + 1) % n], tol)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True for a proper crossing beyond tolerance on both segments, or when any end point lies
        /// on the other segment within tol; touching, end-to-end contact and collinear overlap all
        /// count.
        /// </summary>
        private static bool SegmentsIntersect(Vec2 a, Vec2 b, Vec2 c, Vec2 d, double tol)
        {
            double o1 = Vec2.Cross(b - a, c - a);
            double o2 = Vec2.Cross(b - a, d - a);
            double o3 = Vec2.Cross(d - c, a - c);
            double o4 = Vec2.Cross(d - c, b - c);
            // Orientation values are cross products, equal to distance times segment length, so
            // the tolerance is scaled by length; segments shorter than 1 use tol directly.
            double tolScale1 = tol * Math.Max(1.0, (b - a).Length);
            double tolScale2 = tol * Math.Max(1.0, (d - c).Length);

            // Proper crossing.
            if (((o1 > tolScale1 && o2 < -tolScale1) || (o1 < -tolScale1 && o2 > tolScale1)) &&
                ((o3 > tolScale2 && o4 < -tolScale2) || (o3 < -tolScale2 && o4 > tolScale2))) return true;

            // Collinear/touching cases.
            if (Math.Abs(o1) <= tolScale1 && PointOnSegmentInclusive(c, a, b, tol)) return true;
            if (Math.Abs(o2) <= tolScale1 && PointOnSegmentInclusive(d, a, b, tol)) return true;
            if (Math.Abs(o3) <= tolScale2 && PointOnSegmentInclusive(a, c, d, tol)) return true;
            if (Math.Abs(o4) <= tolScale2 && PointOnSegmentInclusive(b, c, d, tol)) return true;
            return false;
        }

        /// <summary>
        /// Inclusive point-on-segment test used for touch detection; a segment within tol of zero
        /// length is treated as a point.
        /// </summary>
        private static bool PointOnSegmentInclusive(Vec2 p, Vec2 a, Vec2 b, double tol)
        {
            Vec2 d = b - a;
            double len2 = d.LengthSquared;
            if (len2 <= tol * tol) return p.DistanceTo(a) <= tol;
            double u = Vec2.Dot(p - a, d) / len2;
            // The parameter range is widened by tol itself rather than by tol over length, so the
            // overshoot allowed past an end grows with segment length; the distance check below
            // still limits the result.
            if (u < -tol || u > 1.0 + tol) return false;
            return p.DistanceTo(a + d * u) <= tol;
        }
    }
}
