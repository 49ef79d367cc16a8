using CyneZo;
using MqUtilsNET;

using System.Collections;
using System.Collections.Generic;

namespace MqCenCore
{
    /// <summary>
    /// A field's value, to save into a record or as read from one.
    /// </summary>
    public class FieldValue
    {
        public int ID { get; set; }
        public string GlobalID { get; set; }
        /// <summary>
        /// The field's column name.
        /// </summary>
        public string Name { get; set; }
        public object Value { get; set; }
        public string Notes { get; set; }

        public string ValueS => MqCenUtils.IfNull(Value);

        public int ValueL => Value.IfNullL();
    }

    /// <summary>
    /// Values for fields of one project, at most one per field.
    /// </summary>
    public class FieldValueCollection : IEnumerable<FieldValue>
    {
        private readonly List<FieldValue> _values = new List<FieldValue>();

        public FieldValueCollection(VNProject project)
        {
            Project = project;
        }

        public VNProject Project { get; }

        public int Count => _values.Count;

        public void Add(DeclaredDtsField field, object value, string notes = "")
        {
            Add(new FieldValue { ID = field.ID, GlobalID = field.GID, Name = field.Name, Value = value, Notes = notes });
        }

        public void Add(Field field, object value, string notes = "")
        {
            Add(new FieldValue { ID = field.ID, GlobalID = field.GID, Name = field.Name, Value = value, Notes = notes });
        }

        /// <summary>
        /// A value for a field already in the collection replaces the earlier one.
        /// </summary>
        public void Add(FieldValue value)
        {
            _values.RemoveAll(v => v.ID == value.ID);
            _values.Add(value);
        }

        /// <summary>
        /// Null when the collection holds no value for the field.
        /// </summary>
        public FieldValue Get(DeclaredDtsField field) => Get(field.ID);

        public FieldValue Get(int fieldID) => _values.Find(v => v.ID == fieldID);

        public string GetValueS(DeclaredDtsField field) => Get(field)?.ValueS ?? "";

        public IEnumerator<FieldValue> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
    }
}
