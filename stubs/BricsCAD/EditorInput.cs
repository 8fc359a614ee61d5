// Stand-in for BricsCAD's .NET API (Bricscad.EditorInput): the user's picks come from the host, and
// prompts and messages go to standard output.
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;

namespace Bricscad.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Error
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    /// <summary>
    /// Keeps an entity only when its DXF name equals every DxfCode.Start value, ignoring case.
    /// </summary>
    public sealed class SelectionFilter
    {
        private readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] values) { this.values = values; }

        internal bool Accepts(Entity entity)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i].TypeCode != (int)DxfCode.Start) continue;
                if (!string.Equals(values[i].Value as string, entity.DxfName, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }

        public ObjectId[] GetObjectIds() { return (ObjectId[])ids.Clone(); }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }

        public PromptStatus Status { get; private set; }
        public SelectionSet Value { get; private set; }
    }

    public sealed class Editor
    {
        private readonly List<ObjectId> pickedObjects = new List<ObjectId>();

        /// <summary>
        /// Stand-in only: what the user picks at the next GetSelection, in pick order; the host fills it.
        /// </summary>
        public List<ObjectId> PickedObjects { get { return pickedObjects; } }

        /// <summary>
        /// Shows the prompt and keeps the picked entities that pass the filter; with none left the
        /// status is Error and there is no selection set.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            WriteMessage(options.MessageForAdding);
            List<ObjectId> kept = new List<ObjectId>();
            for (int i = 0; i < pickedObjects.Count; i++)
            {
                Entity entity = pickedObjects[i].Target as Entity;
                if (entity != null && filter.Accepts(entity)) kept.Add(pickedObjects[i]);
            }
            if (kept.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(kept.ToArray()));
        }

        public void WriteMessage(string message) { Console.Out.Write(message); }
    }
}
