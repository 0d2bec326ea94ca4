// A plain stand-in for the AutoCAD .NET API (not AutoCAD): only the members MyApp calls.
// The drawing is an entity store read from and written to a plain text file of this stand-in's own
// format (not DWG): one object a line, fields split by tabs, lines starting with # are comments.
//   TEXT   handle  layer  x  y  height  text
//   MTEXT  handle  layer  x  y  height  contents (top-left corner; lines split by \P)
//   PLINE  handle  layer  closed (0/1)  x1  y1  x2  y2 ...
//   GROUP  handle  name   member handles...
// Handles are hex. Changes apply at once: a transaction only marks the work, it holds no undo.
using System;
using System.Collections;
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
            { "MTEXT", () => new MText() },
            { "PLINE", () => new Polyline() },
        };

        private readonly SortedDictionary<long, DBObject> _objects = new SortedDictionary<long, DBObject>();
        private long _nextHandle = 0x100;

        private readonly BlockTableRecord _modelSpace = new BlockTableRecord();
        private readonly DBDictionary _groups = new DBDictionary();

        public Database()
        {
            TransactionManager = new TransactionManager();
            _modelSpace.Db = _groups.Db = this;
        }

        /// <summary>Model space: its record appends entities and lists the live ones.</summary>
        public ObjectId CurrentSpaceId { get { return _modelSpace.ObjectId; } }
        /// <summary>The group dictionary: SetAt adds a group to the drawing.</summary>
        public ObjectId GroupDictionaryId { get { return _groups.ObjectId; } }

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

        // Text width is estimated from the characters: a CJK character is as wide as the text is high.
        internal static double TextWidth(string text, double height) { return text.Sum(c => c >= 0x2E80 ? height : height * 0.7); }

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
        /// <summary>Nothing to do: the object went into the drawing when it was appended.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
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

        public override Extents3d GeometricExtents
        {
            get
            {
                double w = Database.TextWidth(TextString, Height);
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
        public Group() { }
        /// <summary>The description and selectable flag are not kept by the stand-in.</summary>
        public Group(string description, bool selectable) { }

        public string Name { get; set; } = "*A";
        internal List<long> Members = new List<long>();

        public void Append(ObjectId id) { Members.Add(id.Handle.Value); }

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

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public string Contents { get; set; } = "";
        /// <summary>The text without format codes: each paragraph break \P becomes a line break.</summary>
        public string Text { get { return Contents.Replace("\\P", "\r\n"); } }

        // Location is the top-left corner; a line is 1.5 heights apart, widths as for DBText.
        public override Extents3d GeometricExtents
        {
            get
            {
                var lines = Contents.Split(new[] { "\\P" }, StringSplitOptions.None);
                double w = lines.Max(l => Database.TextWidth(l, TextHeight));
                double h = TextHeight * (1.5 * lines.Length - 0.5);
                return new Extents3d(new Point3d(Location.X, Location.Y - h, Location.Z), new Point3d(Location.X + w, Location.Y, Location.Z));
            }
        }

        internal override string Kind { get { return "MTEXT"; } }

        internal override void Read(string[] f)
        {
            Layer = f[2];
            Location = new Point3d(Database.Num(f[3]), Database.Num(f[4]), 0);
            TextHeight = Database.Num(f[5]);
            Contents = f[6];
        }

        internal override IEnumerable<string> Fields()
        {
            return new[] { Layer, Database.Num(Location.X), Database.Num(Location.Y), Database.Num(TextHeight), Contents };
        }
    }

    /// <summary>A lightweight polyline of straight segments (bulges and widths are not kept).</summary>
    public sealed class Polyline : Entity
    {
        private readonly List<Point2d> _points = new List<Point2d>();

        public bool Closed { get; set; }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) { _points.Insert(index, pt); }

        public override Extents3d GeometricExtents
        {
            get
            {
                return new Extents3d(new Point3d(_points.Min(p => p.X), _points.Min(p => p.Y), 0),
                                     new Point3d(_points.Max(p => p.X), _points.Max(p => p.Y), 0));
            }
        }

        internal override string Kind { get { return "PLINE"; } }

        internal override void Read(string[] f)
        {
            Layer = f[2];
            Closed = f[3] == "1";
            for (int i = 4; i + 1 < f.Length; i += 2) _points.Add(new Point2d(Database.Num(f[i]), Database.Num(f[i + 1])));
        }

        internal override IEnumerable<string> Fields()
        {
            return new[] { Layer, Closed ? "1" : "0" }.Concat(_points.SelectMany(p => new[] { Database.Num(p.X), Database.Num(p.Y) }));
        }
    }

    /// <summary>The model space record: AppendEntity adds an entity to the drawing; enumerating it gives the live entities.</summary>
    public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        internal BlockTableRecord() { }

        public ObjectId AppendEntity(Entity entity)
        {
            Db.Add(entity);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Db.Objects.OfType<Entity>().Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        // Not a line of the drawing file: the record is the drawing's own.
        internal override string Kind { get { return "BLOCK"; } }
        internal override void Read(string[] f) { }
        internal override IEnumerable<string> Fields() { return new string[0]; }
    }

    /// <summary>The group dictionary.</summary>
    public sealed class DBDictionary : DBObject
    {
        internal DBDictionary() { }

        /// <summary>Adds the object to the drawing under this name; "*" keeps a group anonymous (*A).</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Db.Add(newValue);
            var group = newValue as Group;
            if (group != null && searchKey != "*") group.Name = searchKey;
            return newValue.ObjectId;
        }

        internal override string Kind { get { return "DICTIONARY"; } }
        internal override void Read(string[] f) { }
        internal override IEnumerable<string> Fields() { return new string[0]; }
    }
}
