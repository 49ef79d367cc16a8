/*
 * Describes one field's definition: where its data is stored, its type and size, captions,
 * choice-table lookup and UI placement. An instance is filled by copying a Field or a
 * DeclaredDtsField, or by LoadFromDatarow from a row whose columns are named in FieldNames. The
 * ID, Caption and DataType setters also fill dependent state (bound control name, label caption,
 * data size). Because of that, the order of assignments in the copy and load methods decides which
 * value wins. ToString writes chosen properties as a URL-encoded query string keyed by the numeric
 * FLD_ID_ constants, and GetJoinWithMainTable turns AliasSourceTable into the join to the main
 * table.
 */
using MqUtilsNET;

using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web;

namespace CyneZo
{
    public class DtsFieldDef
    {
        /// <summary>
        /// Numeric keys under which ToString writes each property, so an ID of 7 appears as "1=7";
        /// changing a number changes the keys of every string produced.
        /// </summary>
        public const int FLD_ID_ID = 1;
        public const int FLD_ID_TABLE_NAME = 2;
        public const int FLD_ID_TABLE_DS_TYPE = 3;
        public const int FLD_ID_NAME = 4;
        public const int FLD_ID_DATA_VIEW_ID = 5;
        public const int FLD_ID_DATA_TYPE = 6;
        public const int FLD_ID_DATA_SIZE = 7;
        public const int FLD_ID_CAPTION = 8;
        public const int FLD_ID_CHOICE_ORDER = 9;
        public const int FLD_ID_REQUIRED = 10;
        public const int FLD_ID_VALUE_TABLE = 11;
        public const int FLD_ID_VALUE_TABLE_DS_TYPE = 12;
        public const int FLD_ID_ENABLED = 13;
        public const int FLD_ID_KEEP_HISTORY = 14;
        public const int FLD_ID_CAN_QUERY_BY = 15;
        public const int FLD_ID_EDITABLE = 17;
        public const int FLD_ID_VISIBLE = 18;
        public const int FLD_ID_RELATED_FIELD = 19;
        public const int FLD_ID_LABEL_CAPTION = 20;
        public const int FLD_ID_ALIAS_SOURCE_TABLE = 21;
        public const int FLD_ID_BOUND_CTRL = 22;
        public const int FLD_ID_TAB_ID = 23;
        public const int FLD_ID_WHERE = 24;
        public const int FLD_ID_INC_IN_DEF_RPTS = 25;
        public const int FLD_ID_REL_TYPE = 26;
        public const int FLD_ID_CONTAINER_TYPE = 27;
        public const int FLD_ID_CONTROL_TYPE = 28;
        public const int FLD_ID_VALUE_TABLE_ID_FIELD = 29;
        public const int FLD_ID_VALUE_TABLE_NAME_FIELD = 30;
        public const int FLD_ID_GID = 31;
        public const int FLD_ID_MASK = 32;
        public const int FLD_ID_TOOLTIP = 33;

        /// <summary>
        /// Separates the main-table field from the joined-table field inside AliasSourceTable, as
        /// GetJoinWithMainTable reads it.
        /// </summary>
        public const char JOIN_FIELDS_DELIMITER = ';';
        /// <summary>
        /// These match the pair separator and the key-value separator of the query string that
        /// ToString returns.
        /// </summary>
        public const string FIELD_DELIMITER = "&";
        public const string VALUE_DELIMITER = "=";

        public class FieldNames
        {
            /// <summary>
            /// Column names LoadFromDatarow reads; all but FLD_GID are indexed directly, so a row
            /// lacking one of them throws and the load stops there, keeping only the properties set
            /// before it.
            /// </summary>
            public const string FLD_ID = "nID";
            public const string FLD_TABLE_NAME = "tTableName";
            public const string FLD_TABLE_DS_TYPE = "nTableDSType";
            public const string FLD_NAME = "tName";
            public const string FLD_DATA_VIEW_ID = "nDataViewID";
            public const string FLD_DATA_TYPE = "nDataType";
            public const string FLD_DATA_SIZE = "nDataSize";
            public const string FLD_CAPTION = "tCaption";
            public const string FLD_CHOICE_ORDER = "fChoiceOrder";
            public const string FLD_REQUIRED = "fRequired";
            public const string FLD_VALUE_TABLE = "tFieldValuesTable";
            public const string FLD_VALUE_TABLE_DS_TYPE = "nValueTableDSType";
            public const string FLD_ENABLED = "fEnabled";
            public const string FLD_KEEP_HISTORY = "fKeepHistory";
            public const string FLD_CAN_QUERY_BY = "fCanQueryBy";
            public const string FLD_EDITABLE = "fEditable";
            public const string FLD_VISIBLE = "fVisible";
            public const string FLD_RELATED_FIELD = "nRelatedField";
            public const string FLD_LABEL_CAPTION = "tLabelCaption";
            public const string FLD_ALIAS_SOURCE_TABLE = "tAliasSourceTable";
            public const string FLD_BOUND_CTRL = "tBoundControlName";
            public const string FLD_TAB_ID = "nDestinationTabID";
            public const string FLD_WHERE = "tWhere";
            public const string FLD_INC_IN_DEF_RPTS = "fIncludeInDefaultReports";
            public const string FLD_REL_TYPE = "nRelationshipType";
            public const string FLD_CONTAINER_TYPE = "nContainerType";
            public const string FLD_CONTROL_TYPE = "nControlType";
            public const string FLD_VALUE_TABLE_ID_FIELD = "tValueTableIDFld";
            public const string FLD_VALUE_TABLE_NAME_FIELD = "tValueTableNameFld";
            public const string FLD_GID = "tOrigCaption";
        } // end of class FieldNames

        /// <summary>
        /// Text takes the value 2 from its position after Number, and no member has the value 4.
        /// </summary>
        public enum ControlTypeEnum
        {
            Number = 1,
            Text,
            YesNo = 3,
            ReadOnlyDiv = 5
        }

        public enum JSONPropertyMapping { ID = 1, GID = 2, Caption = 3, FieldNameAsPropertyName = 4 }

        private string _boundControlName;
        private string _caption;
        private int _dataSize;
        private DataType _dataType;
        private int _ID;
        private string _labelCaption;

        /// <summary>
        /// Holds the join fields used by GetJoinWithMainTable: the main-table field and the
        /// joined-table field, separated by JOIN_FIELDS_DELIMITER.
        /// </summary>
        public string AliasSourceTable;
        public bool CanQueryBy;
        public int ContainerType;

        /// <summary>
        /// Choice-table settings: the table name, its data store, the columns holding a choice's ID
        /// and name, the custom-order flag and the filter stored under FLD_WHERE.
        /// </summary>
        public string ChoiceTable;
        public VNDataStore.DataStoreType ChoiceTable_DSType;
        public string ChoiceTable_IDField;
        public string ChoiceTable_NameField;
        public bool ChoiceTable_ChoiceOrder;
        public string ChoiceTable_Where;

        public int ControlType;
        /// <summary>
        /// Starts at 1; LoadFromDatarow and CopyFrom(Field) overwrite it, but
        /// CopyFrom(DeclaredDtsField) leaves it as it is.
        /// </summary>
        public int DataViewID = 1;
        public bool EditableInFieldEditor;
        public bool Enabled;
        /// <summary>
        /// GID is the value in use, while GID_DB keeps the value read from storage; LoadFromDatarow
        /// sets GID from Caption when GID_DB is empty.
        /// </summary>
        public string GID;
        public string GID_DB;
        public int ID
        {
            get => _ID;
            // Gives a default bound control name (the ID as text) only while none is set, so an
            // existing name survives later ID changes. Example: a fresh instance given ID 42 gets
            // "42", and setting ID 43 afterwards leaves it at "42".
            set
            {
                _ID = value;
                if (string.IsNullOrEmpty(_boundControlName)) _boundControlName = GetDefaultBoundControlName(_ID);
            }
        }

        public bool KeepHistory;
        public string Name;

        public string Caption
        {
            get => _caption;
            set
            {
                _caption = value;
                if (string.IsNullOrEmpty(_labelCaption)) _labelCaption = _caption;
            }
        }

        public int RelatedField;
        public TableRelationshipType RelationshipType;
        public bool Required;
        public VNDataStore.DataStoreType TableDSType;
        public string Table;
        public int TabID;
        public bool Visible;

        public string BoundControlName
        {
            get => _boundControlName;
            set
            {
                _boundControlName = value;
            }
        }

        public int DataSize
        {
            get => _dataSize;
            set => _dataSize = value;
        }

        public DataType DataType
        {
            // SingleChoice resets the size to 3 whatever it held, so any other wanted size must be
            // assigned after the type.
            set
            {
                _dataType = value;
                if (_dataType == DataType.SingleChoice)
                    _dataSize = 3;
            }

            get => _dataType;
        }

        public DtsFieldDef()
        {
        }

        public DtsFieldDef(Field copyFromField)
        {
            CopyFrom(copyFromField);
        }

        public DtsFieldDef(DeclaredDtsField copyFromField)
        {
            CopyFrom(copyFromField);
        }

        /// <summary>
        /// Copies the subset of settings a DeclaredDtsField carries. Captions and GID are taken
        /// only when the source has a GID; otherwise they keep their current values. DataSize is
        /// not copied, so it stays as it was unless the type is SingleChoice.
        /// </summary>
        public void CopyFrom(DeclaredDtsField copyFromField)
        {
            ID = copyFromField.ID;
            Name = copyFromField.Name;
            // This overwrites any bound control name already present, unlike the ID setter, which
            // only fills an empty one.
            BoundControlName = copyFromField.ID.ToString();
            if (!string.IsNullOrEmpty(copyFromField.GID))
            {
                // Caption uses the source caption and falls back to the GID. Example: an empty
                // caption with GID "Status" gives Caption "Status".
                if (!string.IsNullOrEmpty(copyFromField.Caption))
                    Caption = copyFromField.Caption;
                else
                    Caption = copyFromField.GID;
                // The label prefers the source label, then its caption, then its GID. It is set
                // after Caption so this choice, not the one the Caption setter fills in, is kept.
                if (!string.IsNullOrEmpty(copyFromField.LabelCaption))
                    LabelCaption = copyFromField.LabelCaption;
                else if (!string.IsNullOrEmpty(copyFromField.Caption))
                    LabelCaption = copyFromField.Caption;
                else
                    LabelCaption = copyFromField.GID;
                GID = copyFromField.GID;
            }
            // Assigned after the captions; a SingleChoice type sets DataSize to 3.
            DataType = copyFromField.DataType;
            Enabled = copyFromField.Enabled;
            KeepHistory = copyFromField.KeepHistory;
            TabID = copyFromField.Tab;
            Visible = copyFromField.Visible;
        }

        /// <summary>
        /// Copies every setting of a Field. BoundControlName is set before ID, so a source with an
        /// empty bound control name ends up with the ID text from the ID setter. LabelCaption
        /// follows Caption, so the source's label, even an empty one, is what remains.
        /// </summary>
        public void CopyFrom(Field copyFromField)
        {
            AliasSourceTable = copyFromField.AliasSourceTable;
            BoundControlName = copyFromField.BoundControlName;
            CanQueryBy = copyFromField.CanQueryBy;
            Caption = copyFromField.Caption;
            ChoiceTable = copyFromField.ChoiceTable;
            ChoiceTable_Where = copyFromField.ChoiceTable_Where;
            ChoiceTable_ChoiceOrder = copyFromField.ChoiceTable_ChoiceOrder;
            ChoiceTable_DSType = copyFromField.ChoiceTable_DSType;
            ChoiceTable_IDField = copyFromField.ChoiceTable_IDField;
            ChoiceTable_NameField = copyFromField.ChoiceTable_NameField;
            ControlType = copyFromField.ControlType;
            ContainerType = copyFromField.ContainerType;
            DataViewID = copyFromField.DataViewID;
            DataSize = copyFromField.DataSize;
            // Setting a SingleChoice type forces the size to 3, so the source's size is set again
            // after it.
            DataType = copyFromField.DataType;
            DataSize = copyFromField.DataSize;
            EditableInFieldEditor = copyFromField.EditableInFieldEditor;
            Enabled = copyFromField.Enabled;
            GID = copyFromField.GID;
            GID_DB = copyFromField.GID_DB;
            ID = copyFromField.ID;
            LabelCaption = copyFromField.LabelCaption;
            KeepHistory = copyFromField.KeepHistory;
            Name = copyFromField.Name;
            RelatedField = copyFromField.RelatedField;
            RelationshipType = copyFromField.RelationshipType;
            Required = copyFromField.Required;
            TabID = copyFromField.TabID;
            Table = copyFromField.Table;
            TableDSType = copyFromField.TableDSType;
            Visible = copyFromField.Visible;
        }

        /// <summary>
        /// Replaces each character reported by VNString.IsAlphaNum with an underscore. Each
        /// reported character is first swapped for a random four-digit placeholder (1000 to 9998)
        /// that does not occur in the name; only after the loop are the placeholders turned into
        /// underscores. Example: if the space and the dash in "Due date-1" are reported and the
        /// placeholder is 4821, the text becomes "Due4821date48211" and then "Due_date_1".
        /// </summary>
        public static string EscapeFieldName(string name)
        {
            try
            {
                Random random = new Random();
                string placeholder = random.Next(1000, 9999).ToString();
                // On any exception, including a null name, the method returns the input
                // unchanged.
                while (name.IndexOf(placeholder) >= 0)
                {
                    placeholder = random.Next(1000, 9999).ToString();
                }

                string escaped = name;
                char c = ' ';

                // IsAlphaNum passes back in c the character to replace, and every occurrence of
                // that character is replaced at once; the loop repeats until IsAlphaNum accepts
                // the string.
                while (!VNString.IsAlphaNum(escaped, ref c))
                {
                    escaped = escaped.Replace(c.ToString(), placeholder);
                }
                escaped = escaped.Replace(placeholder, "_");
                return escaped;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fine);
                return name;
            }
        }

        /// <summary>
        /// Produces the same text the ID setter and CopyFrom(DeclaredDtsField) use, so a field with
        /// ID 42 defaults to control name "42".
        /// </summary>
        public static string GetDefaultBoundControlName(int fieldID)
        {
            return fieldID.ToString();
        }

        /// <summary>
        /// Unlike Caption, this setter triggers nothing, so it can replace the label that Caption
        /// filled in.
        /// </summary>
        public string LabelCaption
        {
            get => _labelCaption;
            set => _labelCaption = value;
        }

        /// <summary>
        /// Loads the definition from a stored row; a null row leaves the object unchanged. Any
        /// exception is logged and swallowed, so a failure part-way keeps the properties assigned
        /// before it and leaves the rest as they were.
        /// </summary>
        internal void LoadFromDatarow(DataRow row)
        {
            try
            {
                if (row != null)
                {
                    Name = MqCenUtils.IfNull(row[FieldNames.FLD_NAME]);
                    // Setting ID may fill BoundControlName, and Caption on the next line may fill
                    // LabelCaption; both are overwritten further down from their own columns.
                    ID = MqCenUtils.IfNullL(row[FieldNames.FLD_ID]);
                    Caption = MqCenUtils.IfNull(row[FieldNames.FLD_CAPTION]);
                    Table = MqCenUtils.IfNull(row[FieldNames.FLD_TABLE_NAME]);
                    RelationshipType = (TableRelationshipType)MqCenUtils.IfNullL(row[FieldNames.FLD_REL_TYPE]);
                    TableDSType = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(row[FieldNames.FLD_TABLE_DS_TYPE]);
                    // DataType is set before DataSize so that the stored size replaces the 3 that
                    // SingleChoice forces.
                    DataType = (DataType)MqCenUtils.IfNullL(row[FieldNames.FLD_DATA_TYPE]);
                    ChoiceTable_Where = MqCenUtils.IfNull(row[FieldNames.FLD_WHERE]);
                    ChoiceTable = MqCenUtils.IfNull(row[FieldNames.FLD_VALUE_TABLE]);
                    ChoiceTable_DSType = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(row[FieldNames.FLD_VALUE_TABLE_DS_TYPE]);
                    TabID = MqCenUtils.IfNullL(row[FieldNames.FLD_TAB_ID]);
                    ControlType = MqCenUtils.IfNullL(row[FieldNames.FLD_CONTROL_TYPE]);
                    ContainerType = MqCenUtils.IfNullL(row[FieldNames.FLD_CONTAINER_TYPE]);
                    DataViewID = MqCenUtils.IfNullL(row[FieldNames.FLD_DATA_VIEW_ID]);
                    DataSize = MqCenUtils.IfNullL(row[FieldNames.FLD_DATA_SIZE]);
                    ChoiceTable_ChoiceOrder = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_CHOICE_ORDER]);
                    Required = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_REQUIRED]);
                    Enabled = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_ENABLED]);
                    KeepHistory = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_KEEP_HISTORY]);
                    CanQueryBy = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_CAN_QUERY_BY]);
                    EditableInFieldEditor = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_EDITABLE]);
                    Visible = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_VISIBLE]);
                    RelatedField = MqCenUtils.IfNullL(row[FieldNames.FLD_RELATED_FIELD]);
                    LabelCaption = MqCenUtils.IfNull(row[FieldNames.FLD_LABEL_CAPTION]);
                    AliasSourceTable = MqCenUtils.IfNull(row[FieldNames.FLD_ALIAS_SOURCE_TABLE]);
                    BoundControlName = MqCenUtils.IfNull(row[FieldNames.FLD_BOUND_CTRL]);
                    ChoiceTable_IDField = MqCenUtils.IfNull(row[FieldNames.FLD_VALUE_TABLE_ID_FIELD]);
                    // An empty ID column or name column in the row falls back to the column names
                    // nID and tName.
                    if (string.IsNullOrEmpty(ChoiceTable_IDField)) ChoiceTable_IDField = "nID";
                    ChoiceTable_NameField = MqCenUtils.IfNull(row[FieldNames.FLD_VALUE_TABLE_NAME_FIELD]);
                    if (string.IsNullOrEmpty(ChoiceTable_NameField)) ChoiceTable_NameField = "tName";
                    VNDataRow dataRow = new VNDataRow(row);
                    GID_DB = dataRow.Get(FieldNames.FLD_GID);
                    // An empty stored GID makes GID follow the caption, while GID_DB keeps the
                    // empty value.
                    if (GID_DB == "")
                        GID = Caption;
                    else
                        GID = GID_DB;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a URL-encoded query string of settings keyed by FLD_ID_ numbers. With no IDs or a
        /// null array every property below is written; otherwise only the requested ones are.
        /// Example: with ID 7 and Name "Due Date", ToString(FLD_ID_ID, FLD_ID_NAME) gives
        /// "1=7&amp;4=Due+Date". Booleans appear as True or False, and enum properties as their
        /// integer values.
        /// </summary>
        public string ToString(params int[] fieldIDsToInclude)
        {
            // ParseQueryString on an empty string gives an empty collection whose ToString
            // URL-encodes the pairs and joins them, which a plain NameValueCollection does not do.
            NameValueCollection fieldInfo = HttpUtility.ParseQueryString(string.Empty);

            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ID, ID);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TABLE_NAME, Table);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TABLE_DS_TYPE, (int)TableDSType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_NAME, Name);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_VIEW_ID, DataViewID);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_TYPE, (int)DataType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_SIZE, DataSize);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CAN_QUERY_BY, CanQueryBy);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CAPTION, Caption);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CHOICE_ORDER, ChoiceTable_ChoiceOrder);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_REQUIRED, Required);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE, ChoiceTable);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_DS_TYPE, (int)ChoiceTable_DSType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ENABLED, Enabled);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_KEEP_HISTORY, KeepHistory);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_EDITABLE, EditableInFieldEditor);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VISIBLE, Visible);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_RELATED_FIELD, RelatedField);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_LABEL_CAPTION, LabelCaption);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ALIAS_SOURCE_TABLE, AliasSourceTable);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_BOUND_CTRL, BoundControlName);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TAB_ID, TabID);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_WHERE, ChoiceTable_Where);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_REL_TYPE, (int)RelationshipType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CONTAINER_TYPE, ContainerType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CONTROL_TYPE, ControlType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_ID_FIELD, ChoiceTable_IDField);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_NAME_FIELD, ChoiceTable_NameField);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_GID, GID);
            return fieldInfo.ToString();
        }

        /// <summary>
        /// Writes the value under the field's numeric key when the filter is null, empty or
        /// contains that number; a key written twice keeps the last value.
        /// </summary>
        private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, string fieldValue)
        {
            bool addField = false;

            if (fieldIDsToInclude == null || fieldIDsToInclude.Length == 0)
                addField = true;
            else if (fieldIDsToInclude.Contains(fieldID))
                addField = true;

            if (addField) fieldInfo[fieldID.ToString()] = fieldValue;
        }

        /// <summary>
        /// The int and bool overloads convert the value with ToString and defer to the string
        /// version, so one filter rule applies to every property.
        /// </summary>
        private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, int fieldValue)
        {
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, fieldID, fieldValue.ToString());
        }

        private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, bool fieldValue)
        {
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, fieldID, fieldValue.ToString());
        }

        /// <summary>
        /// Builds the join linking this field's table to mainTable. For a field on the main table
        /// itself, an empty SQLTableJoin is returned. Otherwise AliasSourceTable is split on
        /// JOIN_FIELDS_DELIMITER: the part at IndJoinField1 names the main-table field, the part at
        /// IndJoinField2 names the field in Table, and an empty one becomes nID.
        /// </summary>
        public SQLTableJoin GetJoinWithMainTable(string mainTable)
        {
            SQLTableJoin join = new SQLTableJoin();

            if (RelationshipType != TableRelationshipType.RelationshipTypeMainTable)
            {
                string[] joinFields = AliasSourceTable.Split(JOIN_FIELDS_DELIMITER);
                // Table 1 will be the main table
                join.Field1 = joinFields[(int)SQLTableJoin.IndFields.IndJoinField1];
                if (string.IsNullOrEmpty(join.Field1)) join.Field1 = "nID";
                join.Table1 = mainTable;
                // Table 2 will be the joining table
                if (joinFields.Count() > 1) join.Field2 = joinFields[(int)SQLTableJoin.IndFields.IndJoinField2];
                if (string.IsNullOrEmpty(join.Field2)) join.Field2 = "nID";
                join.Table2 = Table;
            }

            return join;
        }

        /// <summary>
        /// Copies the choice table's name, order flag and data store. An undefined store becomes
        /// cenUsers, and that default is also written back into the tableDef passed in.
        /// </summary>
        public void SetChoiceTable(ChoiceTableDef tableDef)
        {
            ChoiceTable = tableDef.SourceTableName;
            ChoiceTable_ChoiceOrder = tableDef.CustomOrder;
            if (tableDef.DSType == VNDataStore.DataStoreType.DsUndefined) tableDef.DSType = VNDataStore.DataStoreType.cenUsers;
            ChoiceTable_DSType = tableDef.DSType;
        }
    }
}
