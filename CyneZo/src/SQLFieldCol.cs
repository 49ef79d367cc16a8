/*
 * Keeps SQLField wrappers, at most one per field ID, which SQLEngine.GetAllJoins looks up by ID
 * when collecting joins.
 */
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyneZo
{
    internal class SQLFieldCol
    {
        private List<SQLField> _sqlFields = new List<SQLField>();

        /// <summary>
        /// Wraps the field only if its ID is new. A duplicate ID, or a null field (which throws and
        /// is logged), returns null, so callers must check the result.
        /// </summary>
        public SQLField Add(Field field)
        {
            SQLField newSqlField = null;
            try
            {
                if (!Exists(field.ID))
                {
                    newSqlField = new SQLField();
                    newSqlField.DtsField = field;
                    _sqlFields.Add(newSqlField);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return newSqlField;
        }

        internal bool Exists(int fieldID)
        {
            // Exists and Get scan the list by the wrapped field's ID; Get returns null when
            // nothing matches.
            return _sqlFields.Exists(x => x.DtsField.ID == fieldID);
        }

        internal SQLField Get(int fieldID)
        {
            return _sqlFields.FirstOrDefault(x => x.DtsField.ID == fieldID);
        }
    }
}
