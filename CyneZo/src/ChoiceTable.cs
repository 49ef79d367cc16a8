using MqUtilsNET;

using System;
using System.Data;

namespace CyneZo
{
    /// <summary>
    /// The values of a choice table: nID, the name in tName, other names for it in tAlias
    /// (separated by ";") and when an import last saw it in dImported.
    /// </summary>
    public class ChoiceTable
    {
        /// <summary>
        /// Returned when no choice has the name.
        /// </summary>
        public const int NOT_FOUND = -5555;
        public const string FLD_ID = "nID";
        public const string FLD_NAME = "tName";
        public const string FLD_ALIAS = "tAlias";
        public const string FLD_IMPORTED = "dImported";

        private readonly VNDataStore.DataStoreType _dsType;
        private readonly VNDataStoreCollection _dataStores;

        public ChoiceTable(string table, VNDataStore.DataStoreType dsType, VNDataStoreCollection dataStores)
        {
            TableName = table;
            _dsType = dsType;
            _dataStores = dataStores;
        }

        public string TableName { get; }

        public VNDataStore ChoicesDataStore => _dataStores.Get(_dsType);

        /// <summary>
        /// Names compare without regard to case.
        /// </summary>
        public int GetID(string name)
        {
            Choice choice = GetChoice(name);
            return choice == null ? NOT_FOUND : choice.ID;
        }

        /// <summary>
        /// "" when there is no choice with that ID.
        /// </summary>
        public string GetName(int id)
        {
            DataRow row = FindRow(FLD_ID, id);
            return row == null ? "" : VNDataRow.Get(row, FLD_NAME);
        }

        /// <summary>
        /// The ID of the choice with that name, or else of the first with that alias; NOT_FOUND
        /// when there is none.
        /// </summary>
        public int FindID(string nameOrAlias)
        {
            int id = GetID(nameOrAlias);
            if (id == NOT_FOUND) FirstNameFromAlias(nameOrAlias, out id);
            return id;
        }

        public bool ValueExists(string name)
        {
            return GetChoice(name) != null;
        }

        /// <summary>
        /// Adds a choice and returns its ID.
        /// </summary>
        public int AddChoiceToDB(string name)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Insert(TableName);
            sql.AddUpdateSet(FLD_NAME, name);
            sql.AddUpdateSet(FLD_IMPORTED, DateTime.Now);
            return ChoicesDataStore.ExecuteScalar(sql).IfNullL();
        }

        /// <summary>
        /// Null when there is no choice with that name.
        /// </summary>
        public Choice GetChoice(string name)
        {
            DataRow row = FindRow(FLD_NAME, name);
            return row == null ? null : new Choice(VNDataRow.GetL(row, FLD_ID), VNDataRow.Get(row, FLD_NAME));
        }

        /// <summary>
        /// The name of the first choice that has the given text among its aliases, with its ID in
        /// index; "" and NOT_FOUND when no choice has it.
        /// </summary>
        public string FirstNameFromAlias(string alias, out int index)
        {
            index = NOT_FOUND;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(FLD_ID + ", " + FLD_NAME + ", " + FLD_ALIAS, TableName);
            sql.AddCondition_IsNotNull(FLD_ALIAS);
            DataSet ds = ChoicesDataStore.ExecuteQuery(sql);
            if (ds == null || ds.Tables.Count == 0) return "";
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                foreach (string name in VNDataRow.Get(row, FLD_ALIAS).Split(MultiChoiceValues.DELIMITER))
                {
                    if (string.Equals(name.Trim(), alias.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        index = VNDataRow.GetL(row, FLD_ID);
                        return VNDataRow.Get(row, FLD_NAME);
                    }
                }
            }
            return "";
        }

        private DataRow FindRow(string column, object value)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(FLD_ID + ", " + FLD_NAME, TableName);
            sql.AddEqualCondition(column, value);
            sql.MaxRows = 1;
            DataSet ds = ChoicesDataStore.ExecuteQuery(sql);
            return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }
    }

    /// <summary>
    /// One value of a choice table.
    /// </summary>
    public class Choice
    {
        public Choice(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public string Name { get; }

        /// <summary>
        /// Records that an import has just seen this choice.
        /// </summary>
        public void SetImportedTS(ChoiceTable table)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Update(table.TableName);
            sql.AddUpdateSet(ChoiceTable.FLD_IMPORTED, DateTime.Now);
            sql.AddEqualCondition(ChoiceTable.FLD_ID, ID);
            table.ChoicesDataStore.ExecuteNonQuery(sql);
        }
    }
}
