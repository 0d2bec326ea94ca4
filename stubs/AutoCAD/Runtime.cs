// A plain stand-in for the AutoCAD .NET API (not AutoCAD): only the members MyApp calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Marks a method of a loaded plug-in as a command; Document.SendStringToExecute runs it by this name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>MyApp names this type in a using alias only.</summary>
    public sealed class Color { }
}

namespace Autodesk.AutoCAD.Windows
{
    // MyApp imports this namespace and uses none of its types.
    internal static class NamespaceMarker { }
}
