/*
 * Builds a tree of AND-joined comparisons. The And methods turn a field and value into a
 * comparison whose value is kept as invariant-culture text. AppendWithParentheses nests a whole
 * collection as one item. Render walks the tree to SQL text and asks the caller's function to
 * format each stored value. Clone gives the copy its own lists at every level, so adding items to
 * the copy leaves the original's lists unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyneZo
{
    /// <summary>
    /// AND-joined conditions on project fields, with groups in parentheses. A records query turns
    /// it into SQL through SQLStatementBuilder.AddConditions.
    /// </summary>
    public class ConditionExpressionCollection
    {
        // Each item is a SQLConditionExpression or a ConditionExpressionCollection in parentheses.
        private readonly List<object> _items = new List<object>();

        public int Count => _items.Count;

        public void AndEquals(Field field, object value) => Add(field, "=", value);

        public void AndGTE(Field field, DateTime value) => Add(field, ">=", value);

        public void AndLTE(Field field, DateTime value) => Add(field, "<=", value);

        /// <summary>
        /// Stores a reference, not a copy, so conditions added to the nested collection later still
        /// appear when this collection renders.
        /// </summary>
        public void AppendWithParentheses(ConditionExpressionCollection conditions)
        {
            _items.Add(conditions);
        }

        public ConditionExpressionCollection Clone()
        {
            ConditionExpressionCollection clone = new ConditionExpressionCollection();
            foreach (object item in _items)
            {
                if (item is SQLConditionExpression expression)
                    clone._items.Add(expression.Clone());
                else
                    clone._items.Add(((ConditionExpressionCollection)item).Clone());
            }
            return clone;
        }

        private void Add(Field field, string op, object value)
        {
            SQLConditionExpression expression = new SQLConditionExpression
            {
                Field = field.Name,
                FieldID = field.ID,
                Operator = op,
                // Kept as text: SQLite compares it with the column's own type.
                Value = Convert.ToString(SQLStatementBuilder.ToDbValue(value), CultureInfo.InvariantCulture),
                AndOr = "AND"
            };
            _items.Add(expression);
        }

        internal string Render(Func<object, string> value)
        {
            List<string> parts = new List<string>();
            foreach (object item in _items)
            {
                if (item is SQLConditionExpression expression)
                {
                    // The value function receives the stored text, so the caller decides how
                    // values are quoted or parameterised.
                    parts.Add(expression.Field + " " + expression.Operator + " " + value(expression.Value));
                }
                else
                {
                    string group = ((ConditionExpressionCollection)item).Render(value);
                    // An empty nested group adds nothing instead of "()", so items A, an empty
                    // group and B render as "A AND B".
                    if (group != "") parts.Add("(" + group + ")");
                }
            }
            // With no items the result is an empty string, which a parent's Render then drops.
            return string.Join(" AND ", parts);
        }
    }
}
