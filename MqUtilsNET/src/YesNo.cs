/*
 * Numbers stored for yes/no answers; Y is another name for Yes, which is 1.
 */
namespace MqUtilsNET
{
    public class YesNo
    {
        public enum Values
        {
            No = 0,
            Yes = 1,
            Y = Yes
        }
    }
}
