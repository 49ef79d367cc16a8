/*
 * Models the joins that a generated SQL select may need. SQLJoinCondition holds two aliased fields
 * with their data store types and renders them as an equality clause. SQLJoinTableCol keeps an
 * ordered list of joins, each pairing a left and a right table source with a join type and a
 * condition. SQLEngine.GetAllJoins calls AddJoinForField for each field used in the SQL, and
 * IsTableJoined finds an existing join to the same table on the same fields so its alias can be
 * reused.
 */
using MqUtilsNET;

using System;
using System.Collections.Generic;

namespace CyneZo
{
    /// <summary>
    /// To manage the set of joins that could be needed by the select of the SQL generation process
    /// </summary>
    internal class SQLJoinCondition
    {
        public string TableAlias_Left { get; set; }
        public string Field_Left { get; set; }
        public VNDataStore.DataStoreType TableDSType_Left { get; set; }
        public string Operator { get; set; }
        public string TableAlias_Right { get; set; }
        public string Field_Right { get; set; }
        public VNDataStore.DataStoreType TableDSType_Right { get; set; }
        public string SQLClause
        {
            get
            {
                // Example: aliases T0 and T1 with fields nClientID and nID give "T0.nClientID =
                // T1.nID".
                return TableAlias_Left + "." + Field_Left + " = " + TableAlias_Right + "." + Field_Right;
            }
        }
    }

    internal class SQLJoinTableCol
    {
        private List<SQLJoinTable> _joinedTables;

        public SQLJoinTableCol()
        {
            _joinedTables = new List<SQLJoinTable>();
        }

        /// <summary>
        /// Appends in call order with no duplicate check and returns the stored join, so call
        /// IsTableJoined first when a table may already be joined.
        /// </summary>
        public SQLJoinTable Add(SQLTableSource tableSourceLeft, string joinType, SQLTableSource tableSourceRight, SQLJoinCondition joinCondition)
        {
            SQLJoinTable newJoinedTable = new SQLJoinTable()
            {
                JoinType = joinType,
                JoinCondition = joinCondition,
                TableSource_Left = tableSourceLeft,
                TableSource_Right = tableSourceRight
            };
            _joinedTables.Add(newJoinedTable);
            return newJoinedTable;
        }

        public int Count
        {
            get
            {
                return _joinedTables.Count;
            }
        }

        /// <summary>
        /// A join matches when its right-side derived table name and both join field names are
        /// equal ignoring case, and the data store types on each side are equal. On the first match
        /// the method returns true and puts that join's right-side alias in joinedTableAlias, which
        /// is left untouched otherwise. A null name throws, is logged and gives false.
        /// </summary>
        public bool IsTableJoined(SQLJoinTable joinedTableToCheck, int numberOfInstancesOfTable, ref string joinedTableAlias)
        {
            bool res = false;
            try
            {
                foreach (SQLJoinTable currJoinTable in _joinedTables)
                {
                    if (currJoinTable.TableSource_Right.DerivedTableName.ToLower() == joinedTableToCheck.TableSource_Right.DerivedTableName.ToLower())
                    {
                        if (currJoinTable.JoinCondition.Field_Left.ToLower() == joinedTableToCheck.JoinCondition.Field_Left.ToLower() &&
                            currJoinTable.JoinCondition.Field_Right.ToLower() == joinedTableToCheck.JoinCondition.Field_Right.ToLower() &&
                            currJoinTable.JoinCondition.TableDSType_Left == joinedTableToCheck.JoinCondition.TableDSType_Left &&
                            currJoinTable.JoinCondition.TableDSType_Right == joinedTableToCheck.JoinCondition.TableDSType_Right)
                        {
                            res = true;
                            joinedTableAlias = currJoinTable.TableSource_Right.TableAlias;
                            break;
                        }
                        else
                        {
                            ++numberOfInstancesOfTable;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return res;
        }

        public bool AddJoinForField(SQLField sqlField, string mainTableName, VNDataStore executerDS)
        {
            bool res = false;
            try
            {
                Field fieldObj = sqlField.DtsField;

                // A missing field object is logged as a warning rather than thrown, and the method
                // returns false.
                if (fieldObj == null) MqEventLog.LogWarning("Field object is nothing.");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return res;
        }
    }
}
