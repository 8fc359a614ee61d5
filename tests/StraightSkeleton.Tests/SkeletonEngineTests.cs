using System.Collections.Generic;
using StraightSkeletonAutoCAD;
using Xunit;

namespace StraightSkeleton.Tests
{
    public class SkeletonEngineTests
    {
        [Fact]
        public void PreparePolygonDropsRepeatedAndStraightCornersAndLeavesTheRingClockwise()
        {
            List<Vec2> ring = new List<Vec2>
            {
                new Vec2(0, 0), new Vec2(10, 0), new Vec2(20, 0), new Vec2(20, 10), new Vec2(20, 10), new Vec2(0, 10)
            };
            string error;

            Assert.True(SkeletonEngine.PreparePolygon(ring, 1e-9, out error));
            Assert.Null(error);
            Assert.Equal(4, ring.Count);
            Assert.Equal(-400.0, SkeletonEngine.SignedArea2Value(ring), 9);
        }

        [Fact]
        public void FinalizeSegmentsJoinsStraightPiecesAndCutsCrossings()
        {
            List<Segment2> segments = new List<Segment2>
            {
                new Segment2(new Vec2(0, 0), new Vec2(4, 4)),
                new Segment2(new Vec2(4, 4), new Vec2(10, 10)),
                new Segment2(new Vec2(0, 10), new Vec2(10, 0))
            };

            SkeletonEngine.FinalizeSegments(segments, 1e-9);

            Assert.Equal(4, segments.Count);
            foreach (Segment2 s in segments)
            {
                // Every piece runs from a corner of the 10 by 10 box to the crossing at (5,5).
                Vec2 inner = s.A.DistanceTo(new Vec2(5, 5)) < s.B.DistanceTo(new Vec2(5, 5)) ? s.A : s.B;
                Assert.True(inner.DistanceTo(new Vec2(5, 5)) < 1e-9);
                Assert.Equal(System.Math.Sqrt(50), s.A.DistanceTo(s.B), 9);
            }

            // Two upward pieces of the line x = 0.3; the second leans by a rounding error to
            // negative X (0.1 + 0.2 is a hair above 0.3) and must still join the first.
            List<Segment2> vertical = new List<Segment2>
            {
                new Segment2(new Vec2(0.3, 0), new Vec2(0.3, 4)),
                new Segment2(new Vec2(0.1 + 0.2, 4), new Vec2(0.3, 10))
            };

            SkeletonEngine.FinalizeSegments(vertical, 1e-9);

            Assert.Single(vertical);
            Assert.Equal(10.0, vertical[0].A.DistanceTo(vertical[0].B), 9);
        }
    }
}
