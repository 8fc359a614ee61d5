// Stand-in for BricsCAD's .NET API (Bricscad.ApplicationServices): the host sets the active document.
using Bricscad.EditorInput;
using Teigha.DatabaseServices;

namespace Bricscad.ApplicationServices
{
    public static class Application
    {
        private static readonly DocumentCollection documentManager = new DocumentCollection();

        public static DocumentCollection DocumentManager { get { return documentManager; } }
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public sealed class Document
    {
        /// <summary>
        /// Real BricsCAD documents come from the host and have no public constructor; this stub
        /// wraps any Database with a fresh Editor.
        /// </summary>
        public Document(Database database) { Database = database; Editor = new Editor(); }

        public Database Database { get; private set; }
        public Editor Editor { get; private set; }
    }
}
