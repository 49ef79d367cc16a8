using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A location: a choice of the locations table, which the location fields of the projects
    /// share, placed in a tree of countries, cities and schools. Its full name is one of its
    /// aliases, so that a field given the full name stores the location.
    /// </summary>
    public class VNLocation
    {
        public enum LevelEnum
        {
            Country = 1,
            country = Country,
            City = 2,
            city = City,
            School = 3,
            school = School
        }

        public const string FLD_LEVEL = "nLevel";
        public const string FLD_PARENT_ID = "nParentID";
        public const string FLD_COUNTRY = "tCountry";
        public const string FLD_CITY = "tCity";
        public const string FLD_STATUS = "nStatus";
        /// <summary>
        /// Between the names of a full name, from the top of the tree down.
        /// </summary>
        public const string FULL_NAME_SEPARATOR = ", ";

        private readonly MqCensusSessionCore _session;

        public VNLocation(MqCensusSessionCore session)
        {
            _session = session;
        }

        internal VNLocation(MqCensusSessionCore session, DataRow row) : this(session)
        {
            ID = VNDataRow.GetL(row, ChoiceTable.FLD_ID);
            ShortName = VNDataRow.Get(row, ChoiceTable.FLD_NAME);
            Level = (LevelEnum)VNDataRow.GetL(row, FLD_LEVEL);
            ParentID = VNDataRow.GetL(row, FLD_PARENT_ID);
            Country = VNDataRow.Get(row, FLD_COUNTRY);
            City = VNDataRow.Get(row, FLD_CITY);
            Status = (Role.Status)VNDataRow.GetL(row, FLD_STATUS);
        }

        public int ID { get; private set; }
        public string ShortName { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public LevelEnum Level { get; set; }
        public Role.Status Status { get; set; }
        public int ParentID { get; private set; }

        public void SetParentID(int parentID)
        {
            ParentID = parentID;
        }

        /// <summary>
        /// Saves the location as a new one and returns its ID; 0 when that fails.
        /// </summary>
        public int Add()
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Insert(VNLocationCollection.LOCATIONS_TABLE);
            sql.AddUpdateSet(ChoiceTable.FLD_NAME, ShortName);
            sql.AddUpdateSet(ChoiceTable.FLD_ALIAS, ResolveFullName(3));
            sql.AddUpdateSet(ChoiceTable.FLD_IMPORTED, DateTime.Now);
            sql.AddUpdateSet(FLD_LEVEL, (int)Level);
            sql.AddUpdateSet(FLD_PARENT_ID, ParentID);
            sql.AddUpdateSet(FLD_COUNTRY, Country);
            sql.AddUpdateSet(FLD_CITY, City);
            sql.AddUpdateSet(FLD_STATUS, (int)Status);
            ID = _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteScalar(sql).IfNullL();
            return ID;
        }

        /// <summary>
        /// The names of the location and of its parents, up to that many levels in all.
        /// </summary>
        public string ResolveFullName(int levels)
        {
            List<string> names = new List<string> { ShortName };
            VNLocation parent = ParentID > 0 ? _session.Locations.Get(ParentID) : null;
            while (parent != null && names.Count < levels)
            {
                names.Insert(0, parent.ShortName);
                parent = parent.ParentID > 0 && parent.ParentID != parent.ID ? _session.Locations.Get(parent.ParentID) : null;
            }
            return string.Join(FULL_NAME_SEPARATOR, names);
        }
    }

    public class VNLocationCollection
    {
        public const string LOCATIONS_TABLE = "tblLocations";

        private readonly MqCensusSessionCore _session;

        public VNLocationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        private ChoiceTable Locations => new ChoiceTable(LOCATIONS_TABLE, VNDataStore.DataStoreType.DATASTORE_DTSDB, _session.DataStores);

        /// <summary>
        /// Null when there is no location with that ID.
        /// </summary>
        public VNLocation Get(int id)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", LOCATIONS_TABLE);
            sql.AddEqualCondition(ChoiceTable.FLD_ID, id);
            DataSet ds = _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteQuery(sql);
            return ds == null || ds.Tables[0].Rows.Count == 0 ? null : new VNLocation(_session, ds.Tables[0].Rows[0]);
        }

        /// <summary>
        /// The location with that name; null when there is none.
        /// </summary>
        public VNLocation GetByShortName(string name)
        {
            Choice choice = Locations.GetChoice(name);
            return choice == null ? null : Get(choice.ID);
        }

        /// <summary>
        /// The English name of the country with the ISO code; "" for an unknown code.
        /// </summary>
        public static string GetCountryName(string countryCode)
        {
            try
            {
                return string.IsNullOrEmpty(countryCode) ? "" : new System.Globalization.RegionInfo(countryCode).EnglishName;
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        /// <summary>
        /// The location with that ID or name; null when there is none.
        /// </summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            VNLocation location = MqCenUtils.IsNumeric(key) ? Get(key.IfNullL()) : null;
            return location ?? GetByShortName(key);
        }

        public const string IMPORT_FILE = "Locations.csv";

        /// <summary>
        /// Imports the file Locations.csv of the external imports folder, when there is one:
        /// each row's Country, City and Location (a school) are added to the tree where they
        /// are missing. The file is then kept as Locations_&lt;time&gt;.bak.
        /// </summary>
        public void Import()
        {
            string path = Path.Combine(BRAVOVIOInstallationPaths.ExternalImportsFolder(), IMPORT_FILE);
            if (!File.Exists(path)) return;
            try
            {
                DataTable table = CSV.CSVFileToDataSet(path, true, true);
                foreach (DataRow row in table?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
                {
                    string country = VNDataRow.Get(row, "Country"), city = VNDataRow.Get(row, "City");
                    VNLocation parent = Child(null, country, VNLocation.LevelEnum.Country, country, "");
                    parent = Child(parent, city, VNLocation.LevelEnum.City, country, "");
                    Child(parent, VNDataRow.Get(row, "Location"), VNLocation.LevelEnum.School, country, city);
                }
                File.Move(path, Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak"));
                MqEventLog.LogInformation("VNLocationCollection.Import: imported " + table?.Rows.Count + " locations");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The location of that name and level under the parent, added when missing; the parent
        /// when there is no name.
        /// </summary>
        private VNLocation Child(VNLocation parent, string name, VNLocation.LevelEnum level, string country, string city)
        {
            if (name == "") return parent;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(ChoiceTable.FLD_ID, LOCATIONS_TABLE);
            sql.AddEqualCondition(ChoiceTable.FLD_NAME, name);
            sql.AddEqualCondition(VNLocation.FLD_LEVEL, (int)level);
            sql.AddEqualCondition(VNLocation.FLD_PARENT_ID, parent?.ID ?? 0);
            int id = _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteScalar(sql).IfNullL();
            if (id > 0) return Get(id);
            VNLocation location = new VNLocation(_session) { ShortName = name, Level = level, Country = country, City = city, Status = Role.Status.Active };
            if (parent != null) location.SetParentID(parent.ID);
            location.Add();
            return location;
        }

        /// <summary>
        /// The location of the field's choices with that name or alias, or else, when create is
        /// set, a new one with that name; null otherwise.
        /// </summary>
        public VNLocation FindMatchOrCreateInLevel(string name, object parent, Field field, bool create = false)
        {
            int id = field.ChoiceValues.FindID(name);
            if (id != ChoiceTable.NOT_FOUND) return Get(id);
            if (!create) return null;
            VNLocation location = new VNLocation(_session) { ShortName = name, Status = Role.Status.Active };
            if (parent is VNLocation parentLocation) location.SetParentID(parentLocation.ID);
            return location.Add() > 0 ? location : null;
        }
    }
}
