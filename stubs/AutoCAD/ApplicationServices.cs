// A plain stand-in for the AutoCAD .NET API (not AutoCAD): only the members MyApp calls, and
// DocumentCollection.Open for the host that opens a drawing (in the stand-in's text format).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get { return Core.Application.DocumentManager; } }
    }

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public sealed class DocumentCollection
    {
        internal DocumentCollection() { }

        public Document MdiActiveDocument { get; private set; }
        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;

        /// <summary>Opens a drawing file and makes it the active document.</summary>
        public Document Open(string fileName)
        {
            MdiActiveDocument = new Document(Database.Read(fileName));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            return MdiActiveDocument;
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }

    public sealed class Document
    {
        private string _input = "";
        private bool _waiting;
        private readonly Dictionary<Type, object> _commandObjects = new Dictionary<Type, object>();

        internal Document(Database db)
        {
            Database = db;
            Editor = new Editor(db);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        public DocumentLock LockDocument() { return new DocumentLock(); }

        /// <summary>
        /// Queues text for the command line. It is read once the current UI event is over, when the
        /// message loop is idle: "\x03" cancels what came before it, and each word ended by a space
        /// or a newline runs the [CommandMethod] of that name from a loaded plug-in.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            _input += command;
            if (_waiting) return;
            _waiting = true;
            System.Windows.Forms.Application.Idle += RunInput;
        }

        private void RunInput(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Idle -= RunInput;
            _waiting = false;
            string text = _input;
            int cancel = text.LastIndexOf('\x03');
            if (cancel >= 0) text = text.Substring(cancel + 1);
            int end = text.LastIndexOfAny(new[] { ' ', '\n', '\r' });
            _input = text.Substring(end + 1);
            foreach (var name in text.Substring(0, end + 1).Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                RunCommand(name);
        }

        private void RunCommand(string name)
        {
            var method = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !a.GlobalAssemblyCache)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                .FirstOrDefault(m => m.GetCustomAttributes(typeof(CommandMethodAttribute), false)
                    .Any(a => string.Equals(((CommandMethodAttribute)a).GlobalName, name, StringComparison.OrdinalIgnoreCase)));
            if (method == null) { Console.WriteLine("Unknown command \"" + name + "\"."); return; }
            object target = null;
            if (!method.IsStatic && !_commandObjects.TryGetValue(method.DeclaringType, out target))
                _commandObjects[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
            // As in AutoCAD, a command that fails is reported and the session goes on.
            try { method.Invoke(target, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine(name + ": " + ex.InnerException); }
        }
    }
}
