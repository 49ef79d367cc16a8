using CyneZo;
using MqCenCore;

namespace MqRulesNET
{
    /// <summary>
    /// Field macros: a field of a project named by its GID or name, in brackets or not, or by its
    /// ID.
    /// </summary>
    public class MqFieldMacroHelper
    {
        private readonly VNProject _project;

        /// <summary>
        /// recordID is the record that the macros are about; 0 for none.
        /// </summary>
        public MqFieldMacroHelper(VNProject project, int recordID)
        {
            _project = project;
        }

        /// <summary>
        /// The ID of the macro's field, as text; "" when the project has no such field.
        /// </summary>
        public string ResolveMacro(string macro)
        {
            string name = macro.Trim().TrimStart('[').TrimEnd(']').Trim();
            Field field = MqUtilsNET.MqCenUtils.IsNumeric(name) ? _project.Fields.GetField(MqUtilsNET.MqCenUtils.IfNullL(name)) : _project.Fields.GetField(name, true);
            return field == null ? "" : field.ID.ToString();
        }
    }

    /// <summary>
    /// Macros that are not about a project's fields.
    /// </summary>
    public class MqMacroHelper
    {
    }
}
