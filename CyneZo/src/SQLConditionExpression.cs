/*
 * Holds one condition's field, operator, value and And/Or text, its type codes, and int links that
 * tie it to other nodes. Clone is the only member that does work. Fill and Load, like Copy, return
 * false without changing the object.
 */
using System;

namespace CyneZo
{
	/// <summary>
	/// One condition node of a WHERE expression. Level, Parent, Child, Brother and Row place it in
	/// the condition tree.
	/// </summary>
	public class SQLConditionExpression
	{	
        public string Field { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
        public string AndOr { get; set; }
        public string PreAndOr { get; set; }
        public int FieldType { get; set; }
        public int ValueType { get; set; }
        public int OperatorType { get; set; }
        /// <summary>
        /// Parent, Child and Brother are plain ints rather than object references, so a cloned node
        /// still points at the same positions as its source.
        /// </summary>
        public int Level { get; set; }
        public int Parent { get; set; }
        public int Child { get; set; }
        public int Brother { get; set; }
        public int Row { get; set; }
        public int FieldID { get; set; }
        public string ValuesSource { get; set; }
        /// <summary>
        /// The Modified values are kept apart from Field, Operator and Value, and Clone copies both
        /// sets.
        /// </summary>
        public string ModifiedField { get; set; }
        public string ModifiedOperator { get; set; }
        public string ModifiedValue { get; set; }

        /// <summary>
        /// This is a shallow copy of every property.
        /// </summary>
        public SQLConditionExpression Clone()
		{
			SQLConditionExpression newSQLCondExpr = new SQLConditionExpression();
			newSQLCondExpr.AndOr = AndOr;
			newSQLCondExpr.Brother = Brother;
			newSQLCondExpr.Child = Child;
			newSQLCondExpr.FieldID = FieldID;
			newSQLCondExpr.Field = Field;
			newSQLCondExpr.Level = Level;
			newSQLCondExpr.ModifiedField = ModifiedField;
			newSQLCondExpr.ModifiedOperator = ModifiedOperator;
			newSQLCondExpr.ModifiedValue = ModifiedValue;
			newSQLCondExpr.Operator = Operator;
			newSQLCondExpr.Parent = Parent;
			newSQLCondExpr.PreAndOr = PreAndOr;
			newSQLCondExpr.Row = Row;
			newSQLCondExpr.Value = Value;
			newSQLCondExpr.ValuesSource = ValuesSource;
			newSQLCondExpr.FieldType = FieldType;
			newSQLCondExpr.ValueType = ValueType;
			newSQLCondExpr.OperatorType = OperatorType;
			// Every property is a string or an int, so later changes to the clone never reach the
			// source.
			return newSQLCondExpr;
		}

        /// <summary>
        /// Returns false and changes nothing.
        /// </summary>
        public bool Copy(SQLConditionExpression sourceCondExpression)
        {
            return false;
        }

        /// <summary>
        /// The argument is ignored, and the result is always false.
        /// </summary>
        public bool Fill(object condExprDefinition)
        {
            return false;
        }

        /// <summary>
        /// The argument is ignored, and the result is always false.
        /// </summary>
        public bool Load(object condExprDefinition)
        {
            return false;
        }

    } // end of SQLConditionexpression class

}
