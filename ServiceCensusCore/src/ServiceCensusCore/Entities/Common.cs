/*
 * Declares the result envelope, the error codes, and the find-by-distance request and response
 * used by the service's actions. OperationResult prints itself as JSON through
 * VNString.JSON_Serialize. The helpers build error code lists either from one code, which fills
 * every text field, or from messages under a given ErrorId.
 */
using MqUtilsNET;

using System.Collections.Generic;
using System.Linq;

namespace Entities
{
    /// <summary>
    /// The answer of an action with data: whether it worked, the data, and the errors.
    /// </summary>
    public class OperationResult<T>
    {
        public bool Result { get; set; }
        public T Data { get; set; }
        public IEnumerable<Entities.Common.ErrorCode> ErrorCodes { get; set; }

        public override string ToString() => VNString.JSON_Serialize(this);
    }
}

namespace Entities.Common
{
    public enum ErrorId
    {
        RequestHandlerSystemException = 1,
        RecordUpdateHandlerException = 2,
        UnknowParam = 3
    }

    public class ErrorCode
    {
        public ErrorId ErrorId { get; set; }
        public string ErrorMessage { get; set; }
        public string Key { get; set; }
        public string KeyName { get; set; }
    }

    public static class ErrorCodeCollection
    {
        /// <summary>
        /// A list of one error whose message is the code.
        /// </summary>
        public static List<ErrorCode> NewList(string code) => new List<ErrorCode> { new ErrorCode { ErrorId = ErrorId.RequestHandlerSystemException, ErrorMessage = code, Key = code, KeyName = code } };
    }

    public static class HelpersTools
    {
        public static IEnumerable<ErrorCode> GetErrorCode(ErrorId errorId, string message) => GetErrorCode(errorId, new[] { message });

        /// <summary>
        /// ToList enumerates the messages once, at the call; Key and KeyName stay null.
        /// </summary>
        public static IEnumerable<ErrorCode> GetErrorCode(ErrorId errorId, IEnumerable<string> messages) => messages.Select(m => new ErrorCode { ErrorId = errorId, ErrorMessage = m }).ToList();
    }
}

namespace Entities.Request
{
    /// <summary>
    /// The records of a project within a distance of a place.
    /// </summary>
    public class FindIdRequest
    {
        public string ProjectName { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public decimal DistanceKm { get; set; }

        public class ValidationResult
        {
            /// <summary>
            /// Valid exactly when no check added a message.
            /// </summary>
            public bool IsOk => Messages.Count == 0;
            public List<string> Messages { get; } = new List<string>();
        }

        public ValidationResult Validate()
        {
            ValidationResult result = new ValidationResult();
            if (string.IsNullOrEmpty(ProjectName)) result.Messages.Add("ProjectName is missing");
            // The bounds are inclusive, so latitude 90 and longitude -180 pass, and one message
            // covers both coordinates.
            if (Latitude < -90 || Latitude > 90 || Longitude < -180 || Longitude > 180) result.Messages.Add("The location is not on earth");
            // Zero and negative distances fail; the checks run independently, so several messages
            // can come back together.
            if (DistanceKm <= 0) result.Messages.Add("DistanceKm must be above 0");
            return result;
        }
    }
}

namespace Entities.Response
{
    public class FindIdResponse
    {
        /// <summary>
        /// Starts as an empty list, so a response with no matches carries an empty list rather than
        /// null.
        /// </summary>
        public List<int> IdCollection { get; set; } = new List<int>();
    }
}
