namespace CyneZo
{
    /// <summary>
    /// A field that the code declares for a project: its ID in the project, its column name and
    /// its type. Application setup creates the project's field from it.
    /// </summary>
    public class DeclaredDtsField
    {
        public DeclaredDtsField(int id, string name, DataType dataType = DataType.Text, string choiceTable = null)
        {
            ChoiceTable = choiceTable;
            ID = id;
            Name = name;
            GID = name;
            Caption = name.Replace('_', ' ');
            LabelCaption = Caption;
            DataType = dataType;
        }

        public int ID { get; }
        public string Name { get; }
        public string GID { get; }
        public string Caption { get; }
        public string LabelCaption { get; }
        public DataType DataType { get; }
        public bool Enabled { get; } = true;
        public bool KeepHistory { get; }
        public bool Visible { get; } = true;
        public int Tab { get; }
        /// <summary>
        /// The table of a choice field's values.
        /// </summary>
        public string ChoiceTable { get; }
    }
}
