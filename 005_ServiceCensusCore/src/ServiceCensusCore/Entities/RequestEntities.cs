namespace ServiceCensusCore.RequestEntities
{
    /// <summary>
    /// A value to find a record by, in the field with that GID.
    /// </summary>
    public class DTSValueToMatch
    {
        public string value { get; set; }
        public string fieldGID { get; set; }
    }

    /// <summary>
    /// A choice of a project's field, by ID or by name.
    /// </summary>
    public class ChoiceInfoRequest
    {
        public int ProjID { get; set; }
        public int FieldID { get; set; }
        public int ChoiceID { get; set; }
        public string ChoiceName { get; set; }
    }
}
