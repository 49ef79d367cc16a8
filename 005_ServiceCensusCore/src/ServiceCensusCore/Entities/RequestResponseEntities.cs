using MqUtilsNET;

namespace ServiceCensusCore.RequestResponseEntities
{
    /// <summary>
    /// The answer of an action: whether it worked, where to go next and a message. Written as
    /// JSON where an action returns it as an object.
    /// </summary>
    public class StandardResponse
    {
        public bool Result { get; set; }
        public string Redirect { get; set; }
        public string Message { get; set; }

        public override string ToString() => VNString.JSON_Serialize(this);
    }
}
