using CyneZo;
using MqUtilsNET;

using System.Collections;
using System.Collections.Generic;
using System.Linq;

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
        /// <summary>
        /// The value that saves a field as empty.
        /// </summary>
        public const string NULL_VALUE = "<mqnull>";

        private readonly List<FieldValue> _values = new List<FieldValue>();

        public FieldValueCollection(VNProject project)
        {
            Project = project;
        }

        public VNProject Project { get; }

        public int Count => _values.Count;

        public List<FieldValue> List => _values;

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
        /// The value of the project's field of that name or GID; nothing when it has none.
        /// </summary>
        public void Add(string fieldName, object value)
        {
            Field field = Project.Fields.GetField(fieldName, true);
            if (field != null) Add(field, value);
        }

        /// <summary>
        /// Adds the values of the fields that the collection has no value for yet: defaults and
        /// other added values never replace the item's own.
        /// </summary>
        public void Add(List<FieldValue> values)
        {
            foreach (FieldValue value in values)
            {
                if (Get(value.ID) == null) _values.Add(value);
            }
        }

        /// <summary>
        /// The non-empty cells of the mapped columns, as values of their fields; disabled mappings
        /// and those of other projects' fields are skipped.
        /// </summary>
        public void Load(VNDataRow row, List<MappedField> mappedFields)
        {
            foreach (MappedField mappedField in mappedFields.Where(m => !m.Disabled && m.IsValidForSpecificImport(Project)))
            {
                Field field = Project.Fields.GetField(mappedField.FieldID);
                string value = row.Get(mappedField.ExternalFieldName);
                if (field != null && value != "") Add(field, value);
            }
        }

        public void Remove(DeclaredDtsField field) => _values.RemoveAll(v => v.ID == field.ID);

        public void RemoveAllExcept(int[] fieldIDs) => _values.RemoveAll(v => !fieldIDs.Contains(v.ID));

        /// <summary>
        /// Null when the collection holds no value for the field.
        /// </summary>
        public FieldValue Get(DeclaredDtsField field) => Get(field.ID);

        public FieldValue Get(int fieldID) => _values.Find(v => v.ID == fieldID);

        public string GetValueS(DeclaredDtsField field) => Get(field)?.ValueS ?? "";

        public string GetValueS(int fieldID) => Get(fieldID)?.ValueS ?? "";

        /// <summary>
        /// A choice field's choice given by its name or alias reads as the ID that the save stores.
        /// </summary>
        public int GetValueL(DeclaredDtsField field) => Get(field) == null ? 0 : Project == null ? Get(field).ValueL : Project.Records.StoredValue(Get(field)).IfNullL();

        /// <summary>
        /// "ID=value;..." for the log; with names, "ID Name=value".
        /// </summary>
        public string ToStringIDs() => ToStringIDs(false);

        public string ToStringIDs(bool withNames) => string.Join(";", _values.Select(v => v.ID + (withNames ? " " + v.Name : "") + "=" + v.ValueS));

        /// <summary>
        /// The values as a JSON object, each named by its field's ID, GID, caption or name.
        /// </summary>
        public string ToJSON(DtsFieldDef.JSONPropertyMapping mapping)
        {
            Dictionary<string, object> json = new Dictionary<string, object>();
            foreach (FieldValue value in _values)
            {
                Field field = Project.Fields.GetField(value.ID);
                string name = mapping == DtsFieldDef.JSONPropertyMapping.ID ? value.ID.ToString() : mapping == DtsFieldDef.JSONPropertyMapping.GID ? field?.GID
                    : mapping == DtsFieldDef.JSONPropertyMapping.Caption ? field?.Caption : field?.Name;
                json[name ?? value.Name ?? value.ID.ToString()] = value.Value;
            }
            return VNString.JSON_Serialize(json);
        }

        public IEnumerator<FieldValue> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
    }
}
