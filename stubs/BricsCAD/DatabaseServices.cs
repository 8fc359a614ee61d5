// Stand-in for BricsCAD's .NET API (Teigha.DatabaseServices): a drawing held in memory, with only
// the members the plug-in calls and the few its host and tests need to fill a drawing and read it back.
using System;
using System.Collections;
using System.Collections.Generic;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public enum DxfCode
    {
        Start = 0
    }

    /// <summary>
    /// One group of a selection filter: a DXF group code and its value.
    /// </summary>
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }

        public short TypeCode { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>
    /// Names an object of the drawing; the default value names none.
    /// </summary>
    public struct ObjectId
    {
        internal ObjectId(DBObject target) { Target = target; }

        internal DBObject Target { get; private set; }
    }

    public abstract class DBObject
    {
        protected DBObject() { ObjectId = new ObjectId(this); }

        public ObjectId ObjectId { get; private set; }
    }

    public abstract class Entity : DBObject
    {
        /// <summary>
        /// The DXF name that a selection filter's DxfCode.Start value is compared with.
        /// </summary>
        internal abstract string DxfName { get; }

        /// <summary>
        /// The block that holds the entity, set by AppendEntity; null while it is in no block.
        /// </summary>
        internal BlockTableRecord Owner { get; set; }

        /// <summary>
        /// The stand-in keeps no layer, colour or linetype, so there is nothing to default.
        /// </summary>
        public void SetDatabaseDefaults(Database database) { }
    }

    /// <summary>
    /// An LWPOLYLINE: vertices in its own plane, each with the bulge of the segment that starts there.
    /// </summary>
    public sealed class Polyline : Entity
    {
        private readonly List<Point2d> points = new List<Point2d>();
        private readonly List<double> bulges = new List<double>();

        public Polyline() { Normal = new Vector3d(0, 0, 1); }

        internal override string DxfName { get { return "LWPOLYLINE"; } }

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; }
        public int NumberOfVertices { get { return points.Count; } }

        /// <summary>
        /// The stand-in draws no widths, so startWidth and endWidth are not kept.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            points.Insert(index, point);
            bulges.Insert(index, bulge);
        }

        public double GetBulgeAt(int index) { return bulges[index]; }

        /// <summary>
        /// The world point of a vertex. The plane's X axis follows the DXF format's arbitrary-axis
        /// rule: world Y × normal when the normal lies within 1/64 of world Z, else world Z × normal.
        /// </summary>
        public Point3d GetPoint3dAt(int index)
        {
            Vector3d n = Normal.GetNormal();
            Vector3d axisX = (Math.Abs(n.X) < 1.0 / 64.0 && Math.Abs(n.Y) < 1.0 / 64.0)
                ? new Vector3d(0, 1, 0).CrossProduct(n).GetNormal()
                : new Vector3d(0, 0, 1).CrossProduct(n).GetNormal();
            Vector3d axisY = n.CrossProduct(axisX).GetNormal();
            Point2d p = points[index];
            return new Point3d(0, 0, 0) + axisX.MultiplyBy(p.X) + axisY.MultiplyBy(p.Y) + n.MultiplyBy(Elevation);
        }
    }

    public sealed class Line : Entity
    {
        public Line(Point3d startPoint, Point3d endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

        internal override string DxfName { get { return "LINE"; } }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
    }

    /// <summary>
    /// A block such as model space; enumerating it gives its entities' ids in the order they were appended.
    /// </summary>
    public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<Entity> entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(entity);
            entity.Owner = this;
            return entity.ObjectId;
        }

        internal void Remove(Entity entity)
        {
            entities.Remove(entity);
            entity.Owner = null;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (Entity entity in entities) yield return entity.ObjectId;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A drawing with one block, model space, which is also the current space.
    /// </summary>
    public sealed class Database
    {
        private readonly BlockTableRecord modelSpace = new BlockTableRecord();

        public Database() { TransactionManager = new TransactionManager(); }

        public ObjectId CurrentSpaceId { get { return modelSpace.ObjectId; } }
        public TransactionManager TransactionManager { get; private set; }
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() { return new Transaction(); }
    }

    /// <summary>
    /// Disposed without Commit, it takes every entity added through AddNewlyCreatedDBObject out of
    /// its block again, so the drawing is left as it was.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        private readonly List<Entity> created = new List<Entity>();
        private bool committed;

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.Target == null) throw new ArgumentException("The object id names no object.", "id");
            return id.Target;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            Entity entity = obj as Entity;
            if (add && entity != null) created.Add(entity);
        }

        public void Commit() { committed = true; }

        public void Dispose()
        {
            if (!committed)
            {
                for (int i = 0; i < created.Count; i++)
                    if (created[i].Owner != null) created[i].Owner.Remove(created[i]);
            }
            created.Clear();
        }
    }
}
