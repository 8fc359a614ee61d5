using System.Collections.Generic;

namespace StraightSkeletonAutoCAD
{
    /// <summary>
    /// A corner of the moving wavefront. It is a class because the engine moves corners in place
    /// through list indexers and finds them again with IndexOf by reference. ReflexSign is 1 on
    /// clockwise loops, -1 on counterclockwise ones and 0 on merge contacts, which are never reflex.
    /// </summary>
    internal sealed class WaveVertex
    {
        public Vec2 P;
        public Vec2 Velocity;
        public readonly int ReflexSign;

        public WaveVertex(Vec2 p, int reflexSign) { P = p; ReflexSign = reflexSign; }
    }

    /// <summary>
    /// One closed wavefront ring. The event searches keep their per-edge and per-corner results in
    /// EdgeCache and ReflexCache and rebuild them when the corner count changes.
    /// </summary>
    internal sealed class WaveLoop
    {
        public readonly List<WaveVertex> Vertices;
        public readonly bool Clockwise;
        public WaveEdgeInfo[] EdgeCache;
        public bool[] ReflexCache;

        public WaveLoop(List<WaveVertex> vertices, bool clockwise) { Vertices = vertices; Clockwise = clockwise; }
    }

    /// <summary>
    /// An edge at the current step: its length, unit tangent, inward unit normal and the offset of
    /// its line along that normal.
    /// </summary>
    internal readonly struct WaveEdgeInfo
    {
        public readonly double Length;
        public readonly Vec2 Tangent;
        public readonly Vec2 Inward;
        public readonly double LineC;

        public WaveEdgeInfo(double length, Vec2 tangent, Vec2 inward, double lineC)
        { Length = length; Tangent = tangent; Inward = inward; LineC = lineC; }
    }

    /// <summary>
    /// A corner of Loop reaching the edge that starts at TargetStart on TargetLoop, or that corner
    /// itself when TargetIsVertex. The forms without a target loop are events inside Loop.
    /// </summary>
    internal sealed class SplitEvent
    {
        public readonly WaveLoop Loop;
        public readonly WaveLoop TargetLoop;
        public readonly WaveVertex Reflex;
        public readonly WaveVertex TargetStart;
        public readonly double Time;
        public readonly bool TargetIsVertex;

        public SplitEvent(WaveLoop loop, WaveLoop targetLoop, WaveVertex reflex, WaveVertex targetStart, double time, bool targetIsVertex = false)
        { Loop = loop; TargetLoop = targetLoop; Reflex = reflex; TargetStart = targetStart; Time = time; TargetIsVertex = targetIsVertex; }

        public SplitEvent(WaveLoop loop, WaveVertex reflex, WaveVertex targetStart, double time, bool targetIsVertex = false)
            : this(loop, loop, reflex, targetStart, time, targetIsVertex) { }
    }
}
