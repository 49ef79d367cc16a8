using System.Data;

namespace CyneZo
{
    /// <summary>
    /// A field of a project, loaded from its row in the field table.
    /// </summary>
    public class Field : DtsFieldDef
    {
        private readonly VNDataStoreCollection _dataStores;
        private CyneZo.ChoiceTable _choiceValues;

        internal Field(DataRow row, VNDataStoreCollection dataStores)
        {
            _dataStores = dataStores;
            LoadFromDatarow(row);
        }

        /// <summary>
        /// The values of the field's choice table.
        /// </summary>
        public CyneZo.ChoiceTable ChoiceValues => _choiceValues ?? (_choiceValues = new CyneZo.ChoiceTable(ChoiceTable, ChoiceTable_DSType, _dataStores));
    }
}
