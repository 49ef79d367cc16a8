/*
 * Keeps an in-memory list of field, search value and match triples, and answers lookups by exact
 * field and search value.
 */
using System.Net.Http;
using System.Collections.Generic;
using MqRulesNET;
using RestSharp;
using MqUtilsNET;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using Azure.Core;
using Google.Apis.Admin.Directory.directory_v1.Data;

namespace RecordImporter
{
    /// <summary>
    /// One cached result: Field and Search form the key, and Match holds the value found.
    /// </summary>
    internal class MatchedItem
    {
        public string Field { get; set; }
        public string Search { get; set; }
        public string Match { get; set; }

        public MatchedItem()
        {
        }
    }

    internal class DataConverter
    {
        private List<MatchedItem> matchedItems = new List<MatchedItem>();

        public DataConverter()
        {
        }

        /// <summary>
        /// Linear scan using case-sensitive string equality; on a miss, match keeps the value the
        /// caller passed in.
        /// </summary>
        public bool LookupMatch(string field, string searchVal, ref string match)
        {
            bool found = false;

            if ( matchedItems.Exists(x => x.Search==searchVal && x.Field==field)  )
            {
                match = matchedItems.Find(x => x.Search == searchVal && x.Field == field).Match;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Appends without checking for an existing key. Because lookups return the first entry
        /// added, a later AddMatch for the same pair does not change what LookupMatch returns.
        /// </summary>
        public void AddMatch( string field, string searchVal, string match)
        {
            MatchedItem item = new MatchedItem()
                {
                    Field = field, Search = searchVal, Match = match
                };
            matchedItems.Add(item);
        }
    }
}
