namespace MqUtilsNET
{
    public static class Email
    {
        /// <summary>
        /// Splits "Name &lt;a@b.c&gt;" into the display name and the address. A plain address gives
        /// an empty display name.
        /// </summary>
        public static void Parse(string input, out string displayName, out string emailAddress)
        {
            input = (input ?? "").Trim();
            int open = input.LastIndexOf('<');
            int close = input.LastIndexOf('>');
            if (open >= 0 && close > open)
            {
                displayName = input.Substring(0, open).Trim().Trim('"').Trim();
                emailAddress = input.Substring(open + 1, close - open - 1).Trim();
            }
            else
            {
                displayName = "";
                emailAddress = input;
            }
        }
    }
}
