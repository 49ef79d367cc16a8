namespace CyneZo
{
    /// <summary>
    /// The kind of value a field holds; the number is stored in the nDataType column.
    /// </summary>
    public enum DataType
    {
        Text = 1,
        Number = 2,
        DateTime = 3,
        SingleChoice = 4,
        MultipleChoice = 5,
        /// <summary>
        /// A number that may have a fraction, such as an amount of money.
        /// </summary>
        Decimal = 6
    }

    /// <summary>
    /// Where a field's column lives; the number is stored in the nRelationshipType column.
    /// </summary>
    public enum TableRelationshipType
    {
        RelationshipTypeMainTable = 0
    }
}
