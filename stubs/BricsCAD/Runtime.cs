// Stand-in for BricsCAD's .NET API (Teigha.Runtime): only the members the plug-in and its host call.
using System;

namespace Teigha.Runtime
{
    /// <summary>
    /// Marks a public method as a command; the host runs it when the user types GlobalName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        public string GlobalName { get; private set; }
    }
}
