/*
 * Tests the data layer alone on a new dts.db file, without a session: field definitions read from
 * a fields table, SQLStatementBuilder conditions and updates, and ChoiceTable lookups. The
 * constructor registers the single store in a VNDataStoreCollection, which FieldCollection and
 * ChoiceTable receive so they can reach it by store type. The database starts empty, so each test
 * creates just the tables it needs.
 */
using CyneZo;

using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace VN.Tests
{
    public class CyneZoTests
    {
        private readonly VNDataStoreCollection _stores = new VNDataStoreCollection();
        private readonly VNDataStore _store;

        public CyneZoTests()
        {
            // xUnit builds a new instance for each test, so this constructor runs once per test.
            _store = new VNDataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB, Path.Combine(TestFolder.Create(), "dts.db"));
            _stores.Add(_store);
        }

        private void CreateFieldTable()
        {
            // The column names are the values of the public constant or static fields of
            // DtsFieldDef.FieldNames, read by reflection; names starting with t become TEXT
            // columns and all others INTEGER.
            string[] columns = typeof(DtsFieldDef.FieldNames).GetFields().Select(f => (string)f.GetValue(null)).ToArray();
            _store.ExecuteNonQuery("CREATE TABLE " + FieldCollection.FIELDS_TABLE + " (" + FieldCollection.FLD_PROJECT_ID + " INTEGER, "
                + string.Join(", ", columns.Select(c => c + (c.StartsWith("t") ? " TEXT" : " INTEGER"))) + ")");
        }

        /// <summary>
        /// Writes one enabled field definition for tblMain with size 50. The GID is set only when
        /// one is given, so a null GID leaves the column empty for the caption fallback. Exactly
        /// one inserted row is asserted.
        /// </summary>
        private void InsertField(int projectID, int id, string name, string caption, string gid, DataType type, string choiceTable = null)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Insert(FieldCollection.FIELDS_TABLE);
            sql.AddUpdateSet(FieldCollection.FLD_PROJECT_ID, projectID);
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_ID, id);
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_NAME, name);
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_CAPTION, caption);
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_TABLE_NAME, "tblMain");
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_DATA_TYPE, (int)type);
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_DATA_SIZE, 50);
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_ENABLED, true);
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_VALUE_TABLE, choiceTable);
            sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_VALUE_TABLE_DS_TYPE, (int)VNDataStore.DataStoreType.DATASTORE_DTSDB);
            if (gid != null) sql.AddUpdateSet(DtsFieldDef.FieldNames.FLD_GID, gid);
            Assert.Equal(1, _store.ExecuteNonQuery(sql));
        }

        [Fact]
        public void FieldLoadedFromTheFieldTableIsWrittenAsAQueryString()
        {
            CreateFieldTable();
            InsertField(7, 12, "Serial_Number", "Serial & Number", null, DataType.SingleChoice, "tblSerials");

            // ToString below takes property indexes and writes index=value pairs joined by &,
            // form-encoded, so the caption's space becomes + and its & becomes %26.
            Field field = new FieldCollection(_stores, 7).GetField(12);

            // The stored size wins over the single-choice default, the GID falls back to the
            // caption, and the empty choice ID/name columns fall back to nID/tName.
            Assert.Equal("1=12&4=Serial_Number&7=50&8=Serial+%26+Number&11=tblSerials&13=True&29=nID&30=tName&31=Serial+%26+Number",
                field.ToString(1, 4, 7, 8, 11, 13, 29, 30, 31));
            Assert.Equal(DataType.SingleChoice, field.DataType);
        }

        [Fact]
        public void FieldsAreFoundByGIDByNameAndOnlyInTheirProject()
        {
            CreateFieldTable();
            InsertField(7, 1, "ID", "ID", null, DataType.Number);
            InsertField(7, 2, "tOwner", "Owner", "Owner_GID", DataType.Text);
            // This field belongs to project 8 and must not be visible to the project 7 collection.
            InsertField(8, 3, "tOther", "Other", null, DataType.Text);

            FieldCollection fields = new FieldCollection(_stores, 7);

            // With false the string is matched against the GID, with true against the name
            // ignoring case; so towner is found by name but not as a GID.
            Assert.Equal(2, fields.GetField("Owner_GID", false).ID);
            Assert.Equal(2, fields.GetField("towner", true).ID);
            Assert.Null(fields.GetField("towner", false));
            Assert.False(fields.Exists(3));
            Assert.Equal(2, fields.GetField(new DeclaredDtsField(2, "tOwner")).ID);
        }

        [Fact]
        public void BuilderConditionsSelectTheMatchingRows()
        {
            _store.ExecuteNonQuery("CREATE TABLE tblSessions (nID INTEGER PRIMARY KEY AUTOINCREMENT, tName TEXT, dExpiration DATETIME)");
            DateTime now = new DateTime(2026, 12, 14, 10, 0, 0);
            // One row expired an hour before now, one expires an hour after, and one never
            // expires; the apostrophe in the first name tests quoting.
            foreach (var (name, expiration) in new[] { ("O'Brien", (DateTime?)now.AddHours(-1)), ("later", now.AddHours(1)), ("never", null) })
            {
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert("tblSessions");
                insert.AddUpdateSet("tName", name);
                insert.AddUpdateSet("dExpiration", expiration);
                // A null nID lets AUTOINCREMENT assign the key.
                insert.AddUpdateSet("nID", null);
                _store.ExecuteScalar(insert);
            }

            // Adds the select to the given builder's conditions and sorts the names, so the
            // assertions do not depend on row order.
            string[] Names(SQLStatementBuilder sql)
            {
                sql.Select("tName", "tblSessions");
                return _store.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["tName"]).OrderBy(n => n).ToArray();
            }

            var expired = new SQLStatementBuilder();
            expired.AddLTCondition("dExpiration", now);
            // Both conditions must hold; the null row could not pass the less-than test in SQL
            // anyway, since a comparison with NULL yields no match.
            expired.AddCondition_IsNotNull("dExpiration");
            Assert.Equal(new[] { "O'Brien" }, Names(expired));
            // The text form runs the same way.
            Assert.Equal(1, _store.ExecuteQuery("SELECT tName FROM tblSessions WHERE " + expired.WhereCondition).Tables[0].Rows.Count);

            var noExpiration = new SQLStatementBuilder();
            noExpiration.AddCondition_IsNull("dExpiration");
            Assert.Equal(new[] { "never" }, Names(noExpiration));

            var quoted = new SQLStatementBuilder();
            quoted.AddEqualCondition("tName", "O'Brien");
            Assert.Equal(new[] { "O'Brien" }, Names(quoted));
            // Where as plain text must carry the quoted apostrophe itself, since it is spliced
            // into a hand-written query.
            Assert.Equal("O'Brien", _store.ExecuteScalar("SELECT tName FROM tblSessions WHERE " + quoted.Where));

            var update = new SQLStatementBuilder();
            update.Start_Update("tblSessions");
            update.AddUpdateSetToNull("dExpiration");
            update.AddEqualCondition("tName", "later");
            Assert.Equal(1, _store.ExecuteNonQuery(update));
            // noExpiration is reused, and the row just set to null now matches it too.
            Assert.Equal(new[] { "later", "never" }, Names(noExpiration));
        }

        [Fact]
        public void ChoicesAreAddedAndFoundByNameAndByAlias()
        {
            // tName is NOCASE, so name lookups ignore case; tAlias holds a semicolon-separated
            // list.
            _store.ExecuteNonQuery("CREATE TABLE tblTypes (nID INTEGER PRIMARY KEY AUTOINCREMENT, tName TEXT COLLATE NOCASE, tAlias TEXT, dImported DATETIME)");
            ChoiceTable choices = new ChoiceTable("tblTypes", VNDataStore.DataStoreType.DATASTORE_DTSDB, _stores);

            Assert.False(choices.ValueExists("Laptop"));
            int id = choices.AddChoiceToDB("Laptop");
            Assert.True(id > 0);
            Assert.Equal(id, choices.GetID("laptop"));
            Assert.Equal("Laptop", choices.GetName(id));
            Assert.Equal(ChoiceTable.NOT_FOUND, choices.GetID("Tablet"));

            _store.ExecuteNonQuery("UPDATE tblTypes SET tAlias = 'Notebook;Portable' WHERE nID = " + id);
            // The lowercase alias still finds Laptop, and its record ID comes back through the out
            // parameter.
            Assert.Equal("Laptop", choices.FirstNameFromAlias("portable", out int index));
            Assert.Equal(id, index);
            choices.FirstNameFromAlias("Desktop", out index);
            Assert.Equal(ChoiceTable.NOT_FOUND, index);
        }
    }
}
