/*
 * Answers a find-by-location request for one project in three steps. It selects the records whose
 * latitude is set, loads each one, and keeps those within the requested distance of the request's
 * point. It returns their IDs in a result that is always marked successful.
 */
using Entities;
using Entities.Request;
using Entities.Response;
using MqCenCore;

using System.Linq;

namespace ServiceCensusCore
{
    /// <summary>
    /// Finds the records of a project reported near a place (their Location_Latitude and
    /// Location_Longitude).
    /// </summary>
    public class VNIssueFinder
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public VNIssueFinder(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        public OperationResult<FindIdResponse> FindRecordByLocation(FindIdRequest request)
        {
            CyneZo.SQLStatementBuilder located = new CyneZo.SQLStatementBuilder();
            // Only the latitude is checked in SQL, so a record with a latitude but no longitude
            // still reaches the distance test below.
            located.AddCondition_IsNotNull(Asset.DtsFields.Location_Latitude);
            FindIdResponse response = new FindIdResponse();
            // Each candidate is loaded separately and measured in memory, so the cost grows with
            // the number of located records. A record exactly DistanceKm away is kept (<=).
            response.IdCollection.AddRange(_project.Records.GetIDs(located).Select(id => _project.Records.GetRecord(id))
                .Where(r => GeoUtilities.CalculateDistanceKm(request.Latitude, request.Longitude, r.GetFieldValueC(Asset.DtsFields.Location_Latitude), r.GetFieldValueC(Asset.DtsFields.Location_Longitude)) <= (double)request.DistanceKm)
                .Select(r => r.ID));
            // An empty IdCollection, not a false Result, means nothing is near.
            return new OperationResult<FindIdResponse> { Result = true, Data = response };
        }
    }
}
