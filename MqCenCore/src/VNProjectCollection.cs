/*
 * Reads every row of the projects table from the DTS store once, in the constructor, into a list
 * of projects, and answers lookups by ID, template, name or feature from that list. Lookups return
 * the first match in row order, or null when none matches.
 */
using CyneZo;
using MqUtilsNET;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// The projects of the installation, read from the projects table of the DTS store.
    /// </summary>
    public class VNProjectCollection : IEnumerable<VNProject>
    {
        public const string PROJECTS_TABLE = "tblProjects";

        private readonly List<VNProject> _projects = new List<VNProject>();

        internal VNProjectCollection(MqCensusSessionCore session)
        {
            try
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.Select("*", PROJECTS_TABLE);
                DataSet ds = session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteQuery(sql);
                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                        _projects.Add(new VNProject(session, row));
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged, so the collection keeps whatever projects were added
                // before it, possibly none.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Null when there is no such project.
        /// </summary>
        public VNProject Get(int projectID) => _projects.FirstOrDefault(p => p.ID == projectID);

        /// <summary>
        /// Template names sharing a number are equal values, so Users and AL (both 3) find the same
        /// project.
        /// </summary>
        public VNProject Get(VNProject.ProjTemplate template) => _projects.FirstOrDefault(p => p.TemplateID == template);

        /// <summary>
        /// The cast keeps the number, so DefaultProjectTemplate.Asset (2) looks up
        /// ProjTemplate.Asset.
        /// </summary>
        public VNProject Get(VNProject.DefaultProjectTemplate template) => Get((VNProject.ProjTemplate)template);

        public VNProject Get(string projectName) => _projects.FirstOrDefault(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The project made from the template.
        /// </summary>
        public VNProject Template_Get(VNProject.ProjTemplate template) => Get(template);

        public VNProject GetUsersProject() => Get(VNProject.ProjTemplate.Users);

        /// <summary>
        /// The IDs of the projects that have the feature, e.g. "Notifications".
        /// </summary>
        public List<int> GetProjectsToService(string feature)
        {
            // A feature string naming no ProjectFeature, or differing in case, fails TryParse and
            // gives an empty list; a numeric string such as "2" parses as Notifications.
            return _projects.Where(p => Enum.TryParse(feature, out VNProject.ProjectFeature f) && p.SupportsFeature(f)).Select(p => p.ID).ToList();
        }

        public IEnumerator<VNProject> GetEnumerator() => _projects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _projects.GetEnumerator();
    }
}
