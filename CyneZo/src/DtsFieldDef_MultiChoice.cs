/*
 * Defines two container type values for multi-choice fields, numbered 1 and 2.
 */
namespace CyneZo
{
    public class DtsFieldDef_MultiChoice
    {
        public enum ContainerType
        {
            Default_NoResolveMacros = 1,
            Default_ResolveMacros
        }
    }
}
