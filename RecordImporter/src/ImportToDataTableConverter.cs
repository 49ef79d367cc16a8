using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

using CyneZo;
using MqCenCore;
using MqUtilsNET;
using RecordImporter.Enums;

namespace RecordImporter.Enums
{
    public enum PropertyValueType
    {
        DateTimeType,
        IntegerType,
        StringType,
        Unknown
    }
}

namespace RecordImporter
{
    /// <summary>
    /// Takes part in turning source objects into rows and in converting the rows' mapped values.
    /// </summary>
    public interface IImportRecordConverter
    {
        List<MappedField> RequiredMappedFields { get; set; }
        /// <summary>
        /// The properties of properties become columns too, named "Property.SubProperty".
        /// </summary>
        bool ConvertPropertiesInLowerLevels { get; }
        ImportRule ImportRule { get; set; }

        void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField);
        /// <summary>
        /// True when the converter has put the property's value into the row itself.
        /// </summary>
        bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject);
        bool ValidateAddDataRow<T>(T sourceObject);
        void ConvertMappedDataRow(DataRow row, DataColumnCollection columns);
    }

    /// <summary>
    /// Imports rows of a table.
    /// </summary>
    public interface IRecordImporter
    {
        void Import(DataTable records, string[] addToGroups);
    }

    /// <summary>
    /// A source row read through an import rule's mappings: by the fields that its columns are
    /// mapped to.
    /// </summary>
    public class MappedDataRow
    {
        private readonly List<MappedField> _mappedFields;

        public MappedDataRow(List<MappedField> mappedFields, DataRow row)
        {
            _mappedFields = mappedFields ?? new List<MappedField>();
            VNDataRow = new VNDataRow(row);
        }

        public VNDataRow VNDataRow { get; }

        /// <summary>
        /// The cell of the column mapped to the field; "" when none is.
        /// </summary>
        public string Get(DeclaredDtsField field) => Get(field.ID);

        public string Get(Field field) => Get(field.ID);

        /// <summary>
        /// Writes the value into the column mapped to the field, if there is one.
        /// </summary>
        public void Set(DeclaredDtsField field, string value)
        {
            string column = Column(field.ID);
            if (column != null) VNDataRow.DataRow[column] = value;
        }

        private string Get(int fieldID)
        {
            string column = Column(fieldID);
            return column == null ? "" : VNDataRow.Get(column);
        }

        private string Column(int fieldID)
        {
            return _mappedFields.FirstOrDefault(m => m.FieldID == fieldID && VNDataRow.ColumnExists(VNDataRow.DataRow, m.ExternalFieldName))?.ExternalFieldName;
        }
    }

    /// <summary>
    /// Reads properties of objects by name.
    /// </summary>
    public static class ObjectPropertiesCollection
    {
        /// <summary>
        /// The value of the property, or of a path of them such as "Name.FullName"; null when the
        /// object has no such property.
        /// </summary>
        public static object GetPropValue(string propertyName, object source)
        {
            object value = source;
            foreach (string name in (propertyName ?? "").Split('.'))
            {
                PropertyInfo property = value?.GetType().GetProperty(name);
                if (property == null || property.GetIndexParameters().Length > 0) return null;
                value = property.GetValue(value);
            }
            return value;
        }
    }

    /// <summary>
    /// Turns objects into the rows of a table: a column for each property and for each mapped
    /// external name that is a path of properties of the objects' type.
    /// </summary>
    public class ImportToDataTableConverter
    {
        private readonly IImportRecordConverter _converter;

        public ImportToDataTableConverter()
        {
        }

        public ImportToDataTableConverter(IImportRecordConverter converter)
        {
            _converter = converter;
            ConvertPropertiesInLowerLevels = converter != null && converter.ConvertPropertiesInLowerLevels;
        }

        public bool ConvertPropertiesInLowerLevels { get; set; }

        public DataTable Convert<T>(IList<T> sourceObjects, ImportRule rule)
        {
            DataTable table = new DataTable();
            // The objects' own types give the columns, so that a list of a base type takes the
            // properties of what it holds.
            List<Type> types = sourceObjects.Where(o => o != null).Select(o => o.GetType()).Distinct().DefaultIfEmpty(typeof(T)).ToList();
            List<string> paths = types.SelectMany(t => PropertyPaths(t, "", ConvertPropertiesInLowerLevels)).Distinct().ToList();
            paths.AddRange(rule.MappedFields.Select(m => m.ExternalFieldName).Where(n => n.Contains('.') && !paths.Contains(n) && types.Any(t => IsPropertyPath(t, n))).Distinct());
            foreach (string path in paths)
                table.Columns.Add(path, typeof(string));
            if (_converter != null) _converter.ImportRule = rule;
            foreach (T source in sourceObjects)
            {
                if (_converter != null && !_converter.ValidateAddDataRow(source)) continue;
                DataRow row = table.NewRow();
                foreach (string path in paths)
                {
                    PropertyInfo property = path.Contains('.') ? null : source?.GetType().GetProperty(path);
                    if (property != null && _converter != null && _converter.ConvertSourceValueToDataRowColumn(row, property, source)) continue;
                    row[path] = CellValue(ObjectPropertiesCollection.GetPropValue(path, source));
                }
                table.Rows.Add(row);
                _converter?.ConvertMappedDataRow(row, table.Columns);
            }
            return table;
        }

        public static PropertyValueType GetValueType(object value)
        {
            if (value is DateTime) return PropertyValueType.DateTimeType;
            if (value is int) return PropertyValueType.IntegerType;
            if (value is string) return PropertyValueType.StringType;
            return PropertyValueType.Unknown;
        }

        private static string CellValue(object value)
        {
            if (value is IEnumerable items && !(value is string))
                return string.Join(MultiChoiceValues.DELIMITER.ToString(), items.Cast<object>().Select(MqCenUtils.IfNull));
            return MqCenUtils.IfNull(value);
        }

        private static bool IsPropertyPath(Type type, string path)
        {
            foreach (string name in path.Split('.'))
            {
                type = type?.GetProperty(name)?.PropertyType;
            }
            return type != null;
        }

        private static IEnumerable<string> PropertyPaths(Type type, string prefix, bool lowerLevels)
        {
            foreach (PropertyInfo property in type.GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                Type propertyType = property.PropertyType;
                bool plain = propertyType.IsPrimitive || propertyType.IsEnum || propertyType == typeof(string) || Nullable.GetUnderlyingType(propertyType) != null
                    || propertyType == typeof(DateTime) || propertyType == typeof(DateTimeOffset) || propertyType == typeof(decimal) || typeof(IEnumerable).IsAssignableFrom(propertyType);
                if (plain || !lowerLevels || prefix.Split('.').Length > 3)
                    yield return prefix + property.Name;
                else
                    foreach (string path in PropertyPaths(propertyType, prefix + property.Name + ".", lowerLevels))
                        yield return path;
            }
        }
    }
}
