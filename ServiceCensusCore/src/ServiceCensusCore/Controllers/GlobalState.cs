/*
 * Keeps one process-wide list pairing view IDs with SQL texts, created empty on first access.
 */
using System.Collections.Generic;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// One SQL text and the view ID it belongs to.
    /// </summary>
    public class WebFieldSQL {
        public int ViewID { get; set; }
        public string SQL { get; set; }
    }

    public static class GlobalState
    {
        static List<WebFieldSQL> _sqls;
        public static List<WebFieldSQL> WebFieldSQLs {
            get {

                if (_sqls == null)
                {
                    _sqls = new List<WebFieldSQL>();
                    
                }
                return _sqls;
            }
        }
    }
}
