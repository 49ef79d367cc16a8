using MqUtilsNET;

using System.Collections.Generic;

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

namespace ServiceCensusCore.RequestResponseEntities.ResponseEntities
{
    public class AddAssetsResponse
    {
        public List<AddAssetResult> Errors { get; set; }

        public class AddAssetResult
        {
            public string ErrorMsg { get; set; }
            public string FailedVals { get; set; }
        }
    }

    /// <summary>
    /// The record found, its view's template filled with its values, and how many were found.
    /// </summary>
    public class RecData
    {
        public int id { get; set; }
        public string xml { get; set; }
        public int numRecsFound { get; set; }
    }
}

