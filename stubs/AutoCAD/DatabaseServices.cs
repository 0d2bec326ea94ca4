// A plain stand-in for the AutoCAD .NET API (not AutoCAD): only the members MyApp calls.
// The drawing is an entity store read from and written to a plain text file of this stand-in's own
// format (not DWG): one object a line, fields split by tabs, lines starting with # are comments.
//   TEXT   handle  layer  x  y  height  text
//   GROUP  handle  name   member handles...
// Handles are hex. Changes apply at once: a transaction only marks the work, it holds no undo.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum DwgVersion { Newest }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() { return Value.ToString("X"); }
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
        public bool IsNull { get { return Object == null; } }
        public Handle Handle { get { return Object == null ? new Handle(0) : Object.Handle; } }
    }

    public class ObjectIdCollection : Collection<ObjectId> { }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public sealed class ObjectErasedEventArgs : EventArgs
    {
        internal ObjectErasedEventArgs(DBObject obj, bool erased) { DBObject = obj; Erased = erased; }
        public DBObject DBObject { get; }
        public bool Erased { get; }
    }

    public sealed class ViewTableRecord : IDisposable
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public void Dispose() { }
    }

    public sealed class Database
    {
        // The kinds of object the drawing file holds, by the name that starts their line.
        internal static readonly Dictionary<string, Func<DBObject>> Kinds = new Dictionary<string, Func<DBObject>>
        {
            { "TEXT", () => new DBText() },
            { "GROUP", () => new Group() },
        };

        private readonly SortedDictionary<long, DBObject> _objects = new SortedDictionary<long, DBObject>();
        private long _nextHandle = 0x100;

        public Database() { TransactionManager = new TransactionManager(); }

        public string Filename { get; private set; } = "";
        public TransactionManager TransactionManager { get; }
        public event EventHandler<ObjectErasedEventArgs> ObjectErased;

        internal IEnumerable<DBObject> Objects { get { return _objects.Values; } }

        /// <summary>Finds the live (not erased) object with this handle.</summary>
        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            DBObject obj;
            id = _objects.TryGetValue(handle.Value, out obj) && !obj.IsErased ? obj.ObjectId : default(ObjectId);
            return !id.IsNull;
        }

        /// <summary>Adds an object under the given handle, or under the next free one when it is 0.</summary>
        internal void Add(DBObject obj, long handle = 0)
        {
            if (handle == 0) handle = _nextHandle;
            _nextHandle = Math.Max(_nextHandle, handle + 1);
            obj.Db = this;
            obj.HandleValue = handle;
            _objects[handle] = obj;
        }

        internal void RaiseErased(DBObject obj)
        {
            ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, true));
        }

        internal static Database Read(string fileName)
        {
            var db = new Database { Filename = Path.GetFullPath(fileName) };
            foreach (var line in File.ReadAllLines(fileName, Encoding.UTF8))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split('\t');
                Func<DBObject> make;
                if (!Kinds.TryGetValue(f[0], out make)) throw new InvalidDataException(fileName + ": unknown kind " + f[0]);
                var obj = make();
                obj.Read(f);
                db.Add(obj, long.Parse(f[1], NumberStyles.AllowHexSpecifier));
            }
            return db;
        }

        /// <summary>Writes the drawing, without its erased objects, in the stand-in's text format.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var lines = new List<string> { "# AutoCAD stand-in drawing: kind, handle (hex), fields; split by tabs" };
            foreach (var obj in _objects.Values.Where(o => !o.IsErased))
                lines.Add(string.Join("\t", new[] { obj.Kind, obj.Handle.ToString() }.Concat(obj.Fields())));
            File.WriteAllLines(fileName, lines, new UTF8Encoding(false));
            Filename = Path.GetFullPath(fileName);
        }

        internal static string Num(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
        internal static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }
    }

    public sealed class TransactionManager
    {
        internal TransactionManager() { }
        public Transaction StartTransaction() { return new Transaction(); }
    }

    public sealed class Transaction : IDisposable
    {
        internal Transaction() { }
        public DBObject GetObject(ObjectId id, OpenMode mode) { return id.Object; }
        public void Commit() { }
        public void Dispose() { }
    }

    public abstract class DBObject
    {
        internal Database Db;
        internal long HandleValue;

        public Handle Handle { get { return new Handle(HandleValue); } }
        public ObjectId ObjectId { get { return new ObjectId(this); } }
        public bool IsErased { get; private set; }

        /// <summary>Erases the object and raises Database.ObjectErased.</summary>
        public void Erase()
        {
            if (IsErased) return;
            IsErased = true;
            if (Db != null) Db.RaiseErased(this);
        }

        /// <summary>The groups that hold this object.</summary>
        public ObjectIdCollection GetPersistentReactorIds()
        {
            var ids = new ObjectIdCollection();
            if (Db != null)
                foreach (var g in Db.Objects.OfType<Group>())
                    if (!g.IsErased && g.Members.Contains(HandleValue)) ids.Add(g.ObjectId);
            return ids;
        }

        internal abstract string Kind { get; }
        // f is the whole line split by tabs: f[0] kind, f[1] handle, then the object's own fields.
        internal abstract void Read(string[] f);
        internal abstract IEnumerable<string> Fields();
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public abstract Extents3d GeometricExtents { get; }
    }

    public sealed class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public string TextString { get; set; } = "";

        // Width is estimated from the characters: a CJK character is as wide as the text is high.
        public override Extents3d GeometricExtents
        {
            get
            {
                double w = TextString.Sum(c => c >= 0x2E80 ? Height : Height * 0.7);
                return new Extents3d(Position, new Point3d(Position.X + w, Position.Y + Height, Position.Z));
            }
        }

        internal override string Kind { get { return "TEXT"; } }

        internal override void Read(string[] f)
        {
            Layer = f[2];
            Position = new Point3d(Database.Num(f[3]), Database.Num(f[4]), 0);
            Height = Database.Num(f[5]);
            TextString = f[6];
        }

        internal override IEnumerable<string> Fields()
        {
            return new[] { Layer, Database.Num(Position.X), Database.Num(Position.Y), Database.Num(Height), TextString };
        }
    }

    public sealed class Group : DBObject
    {
        public string Name { get; set; } = "*A";
        internal List<long> Members = new List<long>();

        /// <summary>The ids of the group's entities that are still in the drawing.</summary>
        public ObjectId[] GetAllEntityIds()
        {
            var ids = new List<ObjectId>();
            foreach (var h in Members)
            {
                ObjectId id;
                if (Db.TryGetObjectId(new Handle(h), out id)) ids.Add(id);
            }
            return ids.ToArray();
        }

        internal override string Kind { get { return "GROUP"; } }

        internal override void Read(string[] f)
        {
            Name = f[2];
            Members = f.Skip(3).Select(h => long.Parse(h, NumberStyles.AllowHexSpecifier)).ToList();
        }

        internal override IEnumerable<string> Fields()
        {
            return new[] { Name }.Concat(Members.Select(h => h.ToString("X")));
        }
    }
}
