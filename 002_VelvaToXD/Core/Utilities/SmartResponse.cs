using System.Net;
using Newtonsoft.Json.Linq;

namespace VelvaTo.Core.Utilities
{
    /// <summary>
    /// The answer of every controller call: an HTTP status and the data that goes with it. Data holds
    /// what the producer gave (an entity, a list, a number, a message...), so readers cast it to the
    /// type they expect. The helper methods return a new response and leave this one unchanged.
    /// </summary>
    public class SmartResponse
    {
        public HttpStatusCode Status { get; set; }
        public dynamic Data { get; set; }

        #region Success

        /// <summary>
        /// OK with the data as given.
        /// </summary>
        public SmartResponse Ok(object data)
        {
            return new SmartResponse { Status = HttpStatusCode.OK, Data = data };
        }

        /// <summary>
        /// OK with the data as a JToken, so a DataTable becomes a JArray with one object per row. A
        /// JToken is kept as it is.
        /// </summary>
        public SmartResponse OkWithoutSerializer(object data)
        {
            return new SmartResponse { Status = HttpStatusCode.OK, Data = data as JToken ?? (data == null ? null : JToken.FromObject(data)) };
        }

        #endregion

        #region Failures

        /// <summary>
        /// NotFound, with "{entity} not found. ID: {id}" in Data.
        /// </summary>
        public SmartResponse NotFound(string entity, string id)
        {
            return Failure(HttpStatusCode.NotFound, $"{entity} not found", id, null);
        }

        /// <summary>
        /// InternalServerError, with "Error getting {entity}. {message}" in Data.
        /// </summary>
        public SmartResponse GetFailed(string entity, string message)
        {
            return Failure(HttpStatusCode.InternalServerError, $"Error getting {entity}", null, message);
        }

        /// <summary>
        /// InternalServerError, with "Error getting {entity}. ID: {id}. {message}" in Data. An empty id
        /// is left out.
        /// </summary>
        public SmartResponse GetFailed(string entity, string id, string message)
        {
            return Failure(HttpStatusCode.InternalServerError, $"Error getting {entity}", id, message);
        }

        /// <summary>
        /// InternalServerError, with "Error creating {entity}. {message}" in Data.
        /// </summary>
        public SmartResponse PostFailed(string entity, string message = "")
        {
            return Failure(HttpStatusCode.InternalServerError, $"Error creating {entity}", null, message);
        }

        /// <summary>
        /// Conflict, with "{entity} already exists. {message}" in Data.
        /// </summary>
        public SmartResponse PostFailedObjectAlreadyExists(string entity, string message = "")
        {
            return Failure(HttpStatusCode.Conflict, $"{entity} already exists", null, message);
        }

        /// <summary>
        /// Forbidden, with "{entity} is not allowed. {message}" in Data.
        /// </summary>
        public SmartResponse PostForbidden(string entity, string message = "")
        {
            return Failure(HttpStatusCode.Forbidden, $"{entity} is not allowed", null, message);
        }

        /// <summary>
        /// InternalServerError, with "Error updating {entity}. ID: {id}. {message}" in Data.
        /// </summary>
        public SmartResponse PatchFailed(string entity, string id, string message)
        {
            return Failure(HttpStatusCode.InternalServerError, $"Error updating {entity}", id, message);
        }

        /// <summary>
        /// InternalServerError, with "Error deleting {entity}. ID: {id}. {message}" in Data.
        /// </summary>
        public SmartResponse DeleteFailed(string entity, string id, string message)
        {
            return Failure(HttpStatusCode.InternalServerError, $"Error deleting {entity}", id, message);
        }

        /// <summary>
        /// A new response with the status and the message built from the parts; empty parts are left
        /// out.
        /// </summary>
        private static SmartResponse Failure(HttpStatusCode status, string text, string id, string message)
        {
            string data = text + ".";
            if (!string.IsNullOrEmpty(id))
                data += $" ID: {id}.";
            if (!string.IsNullOrEmpty(message))
                data += $" {message}";

            return new SmartResponse { Status = status, Data = data };
        }

        #endregion
    }
}
