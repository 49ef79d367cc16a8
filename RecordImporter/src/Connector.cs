/*
 * Static helpers that block on a task up to a fixed limit and that send a GET request with
 * authorization and accept headers through RestSharp.
 */
using RestSharp;
using System;
using System.Text;
using System.Threading.Tasks;

namespace RecordImporter
{
    public class Connector
    {
        /// <summary>
        /// Milliseconds: WaitForTask adds 100 per wait of up to 100 ms, so the limit allows about
        /// two hours in total.
        /// </summary>
        public static readonly int Max_Waiting = 7200000;

        private const string AUTHORIZATION = "authorization";
        private const string ACCEPT = "accept";

        public Connector()
        {
        }

        /// <summary>
        /// Returns when the task completes successfully or the limit is reached. A faulted or
        /// canceled task makes Wait throw, which is logged here, so callers check Status
        /// afterwards.
        /// </summary>
        public static void WaitForTask(Task task)
        {
            try
            {
                var totalwaiting = 0;
                while (task.Status != TaskStatus.RanToCompletion && totalwaiting < Max_Waiting)
                {
                    totalwaiting += 100;
                    task.Wait(100);
                }
            }
                catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError("WaitForTask crash:" + ex, MqUtilsNET.MqEventLog.EventLogLevel.Critical);
            }
}

        /// <summary>
        /// The URL parts are joined with no separator: base/ plus items plus ?page=2 gives
        /// base/items?page=2.
        /// </summary>
        public static Task<IRestResponse> DoRequest(string serviceURL, string ApiEndpoint, string authorization, string append = "", string accept = "application/json")
        {
            var url = new StringBuilder();
            url.Append(serviceURL);
            url.Append(ApiEndpoint);
            url.Append(append);
            var client = new RestClient(url.ToString());
            var request = new RestRequest(url.ToString(), Method.GET);
            request.AddHeader(AUTHORIZATION, authorization);
            request.AddHeader(ACCEPT, accept);
            return client.ExecuteAsync(request);
        }
    }
}
