namespace CyneZo
{
    /// <summary>
    /// A join of Table1.Field1 to Table2.Field2.
    /// </summary>
    public class SQLTableJoin
    {
        public enum IndFields
        {
            IndJoinField1 = 0,
            IndJoinField2 = 1
        }

        public string Table1 { get; set; }
        public string Field1 { get; set; }
        public string Table2 { get; set; }
        public string Field2 { get; set; }
    }

    /// <summary>
    /// A field taking part in the SQL that SQLEngine builds.
    /// </summary>
    internal class SQLField
    {
        public Field DtsField { get; set; }
        public bool UsedInSQL { get; set; }
    }

    /// <summary>
    /// A table, or a derived table, in the FROM clause that SQLEngine builds.
    /// </summary>
    internal class SQLTableSource
    {
        public SQLTableSource(string derivedTableName, string tableAlias)
        {
            DerivedTableName = derivedTableName;
            TableAlias = tableAlias;
        }

        public string DerivedTableName { get; }
        public string TableAlias { get; }
    }

    public class ChoiceTableDef
    {
        public ChoiceTableDef(string sourceTableName, bool customOrder, VNDataStore.DataStoreType dsType)
        {
            SourceTableName = sourceTableName;
            CustomOrder = customOrder;
            DSType = dsType;
        }

        public string SourceTableName { get; }
        public bool CustomOrder { get; }
        public VNDataStore.DataStoreType DSType { get; set; }
    }
}
