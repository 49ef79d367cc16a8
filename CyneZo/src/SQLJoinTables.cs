using MqUtilsNET;

using System;
using System.Collections.Generic;

namespace CyneZo
{
    /// <summary>
    /// This is used in SQLEngine for joins by field values
    /// </summary>
    internal class SQLJoinTable
    {
        public SQLTableSource TableSource_Left { get; set; }

        public SQLTableSource TableSource_Right { get; set; }

        public SQLJoinCondition JoinCondition { get; set; }

        public string JoinType { get; set; }
    }

    internal class SQLEngine
    {
        /// <summary>
        /// This flag is not read within this class.
        /// </summary>
        private const bool USE_JOINED_TABLES = true;
        private const string LEFT_PARENTHESIS = "( ";
        private const string RIGHT_PARENTHESIS = " )";
        private const string STRING_COMA = ",";
        private const string STRING_DESCENDING = "Descending";
        private const string STRING_CHOICE_ORDER_SORT = "Choice Order";
        private const string STRING_LAST = "Last";
        private const int IND_JOIN_COND_FIELD_LEFT = 0;
        private const int IND_JOIN_COND_FIELD_RIGHT = 1;
        private const int RES_COND_JOIN_FIELDS_DELIMITER = 200;
        private const string RES_DERIVED_TBL_FORMAT_SQL1_SQL1 = "";
        private const string RES_DERIVED_TBL_FORMAT_SQL1_SQL2 = "211";
        private const string FIELD_RECORD_ID = "nRecordID";
        private const string FIELD_ID = "nID";

        private VNDataStore.ProviderTypeEnum _executerProviderType;
        private VNDataStore _executerDS;
        private string _mainTableName;
        private VNDataStoreCollection _allDataStores;
        private FieldCollection _projectFields;
        private object _macros;
        private string _fieldAliasTemplate;
        private List<int> _memoFields;

        public SQLFieldCol SQLFields { get; set; }

        /// <summary>
        /// Wheter to use the selected values or the values in the field table used to get the values in 
        /// the select clause valued by code. If set to true the foreign table value will be
        /// get from the table row indicated by the field value in the current table, so all user created
        /// values or the ones that may have changings since they were used (renamed), will be show
        /// instead of the names with which they were used to fill the field from reports or previously stored
        /// exports, that's why not just the invariant IDs but also the parent IDs are used to create a
        /// SQL join
        ///
        /// Originally this could be used to selectively select all values and not just the ones from the
        /// foreign table, that's why another variable may be used for the Where expression
        /// </summary>
        private bool ChoiceFieldsByValue_Select { get; set; } = true;

        /// <summary>
        /// see comments for ChoiceFieldsByValue_Select
        /// </summary>
        private bool ChoiceFieldsByValue_Where { get; set; } = true;

        /// <summary>
        /// If executerDS is null, the exception is logged and swallowed, and SQLFields stays null.
        /// GetAllJoins would then throw on it, and that is caught and logged as well.
        /// </summary>
        public SQLEngine(VNDataStoreCollection allDataStores, FieldCollection projectFields, VNDataStore executerDS, string mainTableName, object macros)
        {
            try
            {
                _allDataStores = allDataStores;
                _projectFields = projectFields;
                _executerDS = executerDS;
                _mainTableName = mainTableName;
                _macros = macros;
                _executerProviderType = (VNDataStore.ProviderTypeEnum)_executerDS.ProviderType;
                SQLFields = new SQLFieldCol();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public string GetFrom(IEnumerable<int> allFieldIDsUsedInTheSQL)
        {
            string resultFrom = "";
            try
            {
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return resultFrom;
        }

        private bool GetSQLTargetPlatformInfo(IEnumerable<int> allFieldIDsUsedInTheSQL, ref string tableName, ref VNDataStore executerDS)
        {
            bool success = false;
            try
            {
                success = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }

        /// <summary>
        /// Marks each field that is used and has a registered entry. IDs without an entry are
        /// skipped silently, and a null sequence gives an empty collection.
        /// </summary>
        private SQLJoinTableCol GetAllJoins(IEnumerable<int> allFieldIDsUsedInTheSQL)
        {
            SQLJoinTableCol joinTables = new SQLJoinTableCol();
            try
            {
                if (allFieldIDsUsedInTheSQL != null)
                {
                    foreach (int fieldID in allFieldIDsUsedInTheSQL)
                    {
                        if (SQLFields.Exists(fieldID))
                        {
                            SQLField currSQLField = SQLFields.Get(fieldID);
                            currSQLField.UsedInSQL = true;
                            joinTables.AddJoinForField(currSQLField, _mainTableName, _executerDS);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return joinTables;
        }
    }
}
