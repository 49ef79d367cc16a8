/*
 * Finds the ID of the record in the "Resources" project whose URL field matches a value sent by
 * the client. GetDTSRecordID tries up to six variants of that value, produced by ProcessURL with
 * options 0 to 5, and stops at the first nonzero ID. An exception during one attempt is logged and
 * the next variant is tried.
 */
using ServiceCensusCore.RequestEntities;
using System;
using MqUtilsNET;
using MqCenCore;

namespace ServiceCensusCore.Controllers
{

    public class VNSController: System.Web.Mvc.Controller {

        [System.Web.Mvc.HttpPost]
        public int GetDTSRecordID(DTSValueToMatch request)
        {
            // Matches the six options ProcessURL handles. Any higher option makes ProcessURL
            // throw, and that exception is only logged.
            int iterCounts = 6;
            int currentIter = 0;
            int customerDTSRecordID = 0;
            while (currentIter < iterCounts && customerDTSRecordID == 0)
            {
                try
                {
                    var valueEntered = ProcessURL(request.value, currentIter);

                    // The session, project and field are fetched again on every attempt.
                    MqCensusSessionCore sess = MqCenCore.WebSessionProxy.Get(Request);

                    VNProject dtsProject = sess.OpenProject("Resources",true);

                    CyneZo.Field field = dtsProject.Fields.GetField(request.fieldGID, true);

                    customerDTSRecordID = dtsProject.Records.GetIDFromURL(valueEntered, field);

                    if (customerDTSRecordID != 0)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    MqEventLog.LogError(e);
                }
                currentIter++;

            }
            // Called once after all attempts; 0 is returned when no variant matched.
            MqCenCore.WebSessionProxy.OnEndRequest(Request);

            MqEventLog.LogInformation("CustomerDTSRecordID" + customerDTSRecordID);
            return customerDTSRecordID;
        }

        public string ProcessURL(string url, int option)
        {
           string str = "";
            Uri uri = null;
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                uri = new Uri(url);
            }

            switch (option)
            {
                case 0:
                    str = url;
                    break;
                case 1:
                    // return Uri host
                    str = uri != null ? uri.Host : url;
                    break;
                case 2:
                    // return Uri host + /connect
                    str = uri != null ? uri.Host + "/connect" : url + "/connect";
                    break;
                case 3:
                    // return Uri host + /connect/logon.asp
                    str = uri != null ? uri.Host + "/connect/logon.asp" : url + "/connect/logon.asp";
                    break;
                case 4:
                    // return https://" + Uri host + /connect
                    str = uri != null ? "https://" + uri.Host + "/connect" : "https://" + url + "/connect";
                    break;
                case 5:
                    // return https://" + Uri host + /connect/logon.asp
                    str = uri != null ? "https://" + uri.Host + "/connect/logon.asp" : "https://" + url + "/connect/logon.asp";
                    break;
                default:
                    throw new ArgumentException("Not valid option");
                
            }

            return str;
        }
    }
}
