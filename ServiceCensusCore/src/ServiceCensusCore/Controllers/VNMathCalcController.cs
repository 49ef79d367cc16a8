/*
 * Adds or multiplies currency amounts given as query values and returns the result formatted for a
 * requested culture. Both actions read the locale from "L" and build a CultureInfo from it. They
 * parse the amounts with NumberStyles.Currency in that culture and format the result with the same
 * culture. Any exception, such as an unknown culture name or an amount that cannot be parsed, is
 * logged and "0" is returned.
 */
using MqUtilsNET;
using System;
using System.Globalization;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class VNMathCalcController: Controller
    {
        [AllowAnonymous]
        public string APlusB_Curr()
        {
            try
            {
                // An empty V1 or V2 counts as zero, so a single operand is echoed back in the
                // culture's format.
                decimal v1 = 0;
                decimal v2 = 0;

                string strEntryVal1 = MqCenUtils.IfNull(Request.QueryString.Get("V1"));
                string strEntryVal2 = MqCenUtils.IfNull(Request.QueryString.Get("V2"));
                
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));
                MqEventLog.LogInformation("APlusB_Curr: val1=" + strEntryVal1 +
                                            "; val2=" + strEntryVal2 +
                                            "; locale=" + locale, MqEventLog.EventLogLevel.Verbose);

                // An empty "L" gives the invariant culture.
                var cultureLoc = new CultureInfo(locale);
                MqEventLog.LogInformation("APlusB_Curr: cultureLoc=" + cultureLoc.DisplayName, MqEventLog.EventLogLevel.Verbose);

                if (strEntryVal1 != "")
                {
                    // NumberStyles.Currency accepts the culture's currency symbol and group
                    // separators; for example, in en-US "$1,234.50" parses to 1234.50.
                    v1 = decimal.Parse(strEntryVal1, NumberStyles.Currency, cultureLoc);
                }

                if (strEntryVal2 != "")
                {
                    v2 = decimal.Parse(strEntryVal2, NumberStyles.Currency, cultureLoc);
                }

                decimal val = v1 + v2;

                MqEventLog.LogInformation("APlusB_Curr returning " + val.ToString(cultureLoc), MqEventLog.EventLogLevel.Verbose);
                // Formatted without a currency symbol; for example, 1234.50 in de-DE is returned
                // as "1234,50".
                return val.ToString(cultureLoc);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);

                return "0";
            }
        }

        [AllowAnonymous]
        public string ATimesB_Curr()
        {
            try
            {
                decimal v = 0;

                // Q is an integer quantity and V is the unit amount. Example: Q=3, V="$2.50",
                // L="en-US" returns "7.50".
                int qty = MqCenUtils.IfNullL(Request.QueryString.Get("Q"));
                string value = MqCenUtils.IfNull(Request.QueryString.Get("V"));
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));

                MqEventLog.LogInformation("ATimesB_Curr: qty=" + qty + "; val=" + value + "; locale=" + locale, MqEventLog.EventLogLevel.Verbose);

                var cultureLoc = new CultureInfo(locale);
                MqEventLog.LogInformation("ATimesB_Curr: cultureLoc=" + cultureLoc.DisplayName, MqEventLog.EventLogLevel.Verbose);

                if (value != "")
                {
                    v = decimal.Parse(value, NumberStyles.Currency, cultureLoc);
                }

                decimal val = ((decimal)qty) * v;

                MqEventLog.LogInformation("ATimesB_Curr returning " + val.ToString(cultureLoc), MqEventLog.EventLogLevel.Verbose);
                return val.ToString(cultureLoc);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);

                return "0";
            }
        }
    }
}
