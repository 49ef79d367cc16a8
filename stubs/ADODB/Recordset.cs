// Stand-in for the ADODB COM library (Microsoft ActiveX Data Objects), which is not available
// here: a disconnected, client-side recordset over in-memory rows with only the members the
// product calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ADODB
{
    public enum CursorLocationEnum { adUseServer = 2, adUseClient = 3 }

    public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenKeyset = 1 }

    public enum LockTypeEnum { adLockUnspecified = -1, adLockOptimistic = 3 }

    public enum DataTypeEnum { adVarWChar = 202 }

    public enum FieldAttributeEnum { adFldUnspecified = -1 }

    public class Recordset
    {
        internal readonly List<object[]> Rows = new List<object[]>();
        internal int Position = -1;

        public Recordset()
        {
            Fields = new Fields(this);
        }

        public object ActiveConnection { get; set; }
        public CursorLocationEnum CursorLocation { get; set; }
        public CursorTypeEnum CursorType { get; set; }
        public LockTypeEnum LockType { get; set; }
        public Fields Fields { get; }
        public bool IsOpen { get; private set; }

        public int RecordCount => Rows.Count;

        public bool EOF => Position < 0 || Position >= Rows.Count;

        /// <summary>
        /// Opens the recordset with the fields appended so far; no source is read.
        /// </summary>
        public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options)
        {
            // ADO's Open reads the rows named by the source through the connection. Here every
            // argument is ignored, so the rows come only from AddNew, and CursorType and LockType
            // keep whatever was set before.
            IsOpen = true;
        }

        public void AddNew()
        {
            if (!IsOpen) throw new InvalidOperationException("The recordset is not open.");
            Rows.Add(new object[Fields.Count]);
            Position = Rows.Count - 1;
        }

        /// <summary>
        /// The values are already kept in the current row, so there is nothing left to save.
        /// </summary>
        public void Update()
        {
            if (EOF) throw new InvalidOperationException("There is no current record.");
        }

        public void MoveFirst() => Position = Rows.Count > 0 ? 0 : -1;

        /// <summary>
        /// This moves on even when EOF is already true, so Position can pass Rows.Count. ADO
        /// instead raises an error for a move forward when EOF is already true.
        /// </summary>
        public void MoveNext() => Position++;
    }

    public class Fields : IEnumerable
    {
        private readonly Recordset _recordset;
        private readonly List<Field> _fields = new List<Field>();

        internal Fields(Recordset recordset)
        {
            _recordset = recordset;
        }

        public int Count => _fields.Count;

        public Field this[int index] => _fields[index];

        public Field this[string name]
        {
            get
            {
                Field field = _fields.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (field == null) throw new IndexOutOfRangeException("Item cannot be found in the collection: " + name);
                return field;
            }
        }

        public void Append(string name, DataTypeEnum type, int definedSize, FieldAttributeEnum attrib, object fieldValue)
        {
            if (_recordset.IsOpen) throw new InvalidOperationException("Fields cannot be appended to an open recordset.");
            if (_fields.Exists(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("The field already exists: " + name);
            _fields.Add(new Field(_recordset, _fields.Count, name, type, definedSize));
        }

        public IEnumerator GetEnumerator() => _fields.GetEnumerator();
    }

    public class Field
    {
        private readonly Recordset _recordset;
        private readonly int _index;

        internal Field(Recordset recordset, int index, string name, DataTypeEnum type, int definedSize)
        {
            _recordset = recordset;
            _index = index;
            Name = name;
            Type = type;
            DefinedSize = definedSize;
        }

        public string Name { get; }
        public DataTypeEnum Type { get; }
        public int DefinedSize { get; }

        public object Value
        {
            get
            {
                if (_recordset.EOF) throw new InvalidOperationException("There is no current record.");
                return _recordset.Rows[_recordset.Position][_index] ?? DBNull.Value;
            }
            set
            {
                if (_recordset.EOF) throw new InvalidOperationException("There is no current record.");
                _recordset.Rows[_recordset.Position][_index] = value;
            }
        }
    }
}
