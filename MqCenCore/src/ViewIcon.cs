using CyneZo;

using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// An icon: of a view (RecordID 0), or uploaded for one record, for a type of icon; its path
    /// is a file of the server (Int_File) or an address.
    /// </summary>
    public class ViewDisplayPic
    {
        public int ViewID { get; set; }
        public int ProjectID { get; set; }
        public int RecordID { get; set; }
        public int TypeID { get; set; }
        public string Path { get; set; } = "";
        public DisplayPic.PathType PathType { get; set; }

        internal ViewDisplayPic()
        {
        }

        internal ViewDisplayPic(DataRow row)
        {
            ViewID = VNDataRow.GetL(row, "nViewID");
            ProjectID = VNDataRow.GetL(row, "nProjectID");
            RecordID = VNDataRow.GetL(row, "nRecordID");
            TypeID = VNDataRow.GetL(row, "nTypeID");
            Path = VNDataRow.Get(row, "tPath");
            PathType = (DisplayPic.PathType)VNDataRow.GetL(row, "nPathType");
        }

        internal static List<ViewDisplayPic> Load(MqCensusSessionCore session, int projectID, int recordID)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", DisplayPic.ICONS_TABLE);
            if (projectID > 0) sql.AddEqualCondition("nProjectID", projectID);
            if (recordID >= 0) sql.AddEqualCondition("nRecordID", recordID);
            DataSet ds = session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB).ExecuteQuery(sql);
            return (ds?.Tables[0].Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>()).Select(r => new ViewDisplayPic(r)).ToList();
        }
    }

    /// <summary>
    /// The icon of a record in a view: its own uploaded icon for the type, else the view's icon
    /// for the type, else the view's default icon.
    /// </summary>
    public class DisplayPic
    {
        public const string ICONS_TABLE = "tblViewIcons";

        public enum PathType
        {
            URL = 0,
            Int_File = 1
        }

        private readonly VNProject _project;
        private readonly int _recordID;
        private readonly int _viewID;
        private readonly int _typeID;
        private readonly List<ViewDisplayPic> _defaults;

        public DisplayPic(VNProject project, int recordID, int viewID, int typeID, List<ViewDisplayPic> defaults)
        {
            _project = project;
            _recordID = recordID;
            _viewID = viewID;
            _typeID = typeID;
            _defaults = defaults;
        }

        public ViewDisplayPic Get()
        {
            ViewDisplayPic own = ViewDisplayPic.Load(_project.Session, _project.ID, _recordID).FirstOrDefault(p => _recordID > 0 && p.TypeID == _typeID);
            if (own != null) return own;
            ViewDisplayPic alt = AltPath();
            return alt.Path != "" ? alt : DefaultPath();
        }

        /// <summary>
        /// The view's icon for the type; one with no path when there is none.
        /// </summary>
        public ViewDisplayPic AltPath() => ViewDisplayPic.Load(_project.Session, 0, 0).FirstOrDefault(p => p.ViewID == _viewID && p.TypeID == _typeID) ?? new ViewDisplayPic { ViewID = _viewID };

        /// <summary>
        /// The view's default icon; one with no path when there is none.
        /// </summary>
        public ViewDisplayPic DefaultPath()
        {
            lock (_defaults)
            {
                return _defaults.FirstOrDefault(p => p.ViewID == _viewID) ?? new ViewDisplayPic { ViewID = _viewID };
            }
        }
    }

    /// <summary>
    /// Fills the shared lists of the views' default icons and of the records' uploaded icons.
    /// </summary>
    public class ViewIconCache
    {
        private readonly List<ViewDisplayPic> _defaults;
        private readonly List<ViewDisplayPic> _uploaded;

        public ViewIconCache(List<ViewDisplayPic> defaults, List<ViewDisplayPic> uploaded)
        {
            _defaults = defaults;
            _uploaded = uploaded;
        }

        public void PreloadAllIcons()
        {
            MqCensusSessionCore session = MqCensusSessionCore.OpenServiceSession();
            List<ViewDisplayPic> icons = ViewDisplayPic.Load(session, 0, -1);
            session.CloseSession();
            lock (_defaults)
            {
                _defaults.Clear();
                _defaults.AddRange(icons.Where(i => i.RecordID == 0 && i.TypeID == 0));
                _uploaded.Clear();
                _uploaded.AddRange(icons.Where(i => i.RecordID > 0));
            }
        }

        /// <summary>
        /// Reads the uploaded icons of one record again.
        /// </summary>
        public void Update(int projectID, int recordID)
        {
            MqCensusSessionCore session = MqCensusSessionCore.OpenServiceSession();
            List<ViewDisplayPic> icons = ViewDisplayPic.Load(session, projectID, recordID);
            session.CloseSession();
            lock (_defaults)
            {
                _uploaded.RemoveAll(i => i.ProjectID == projectID && i.RecordID == recordID);
                _uploaded.AddRange(icons);
            }
        }
    }
}
