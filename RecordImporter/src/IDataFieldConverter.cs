using System.Collections.Generic;
using System.Reflection;

using MqCenCore;

namespace RecordImporter
{
    /// <summary>
    /// Decides how the properties of objects become the fields of an exported recordset.
    /// </summary>
    public interface IDataFieldConverter
    {
        /// <summary>
        /// Extra fields of the recordset, named by their external names.
        /// </summary>
        List<MappedField> RequiredMappedFields { get; }
        /// <summary>
        /// True for a property whose value Convert gives.
        /// </summary>
        bool IsException(PropertyInfo sourcePropInfo);
        string Convert<T>(T sourceObj, object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName);
        bool ValidateAdd<T>(T sourceValue);
    }

    /// <summary>
    /// Where an export is written, and the fields it has besides the objects' properties.
    /// </summary>
    public class ExtDataConversionParams
    {
        public string OutputFolderPath { get; set; }
        public string OutputFileName { get; set; }
        public IList<string> AdditionalFields { get; set; }
    }
}
