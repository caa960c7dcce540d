using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Localization;
using System.Net;
using System.Net.Http;

namespace VelvaTo.XD.CustomAttributes
{
  using Global = VelvaTo.Core.Localization.Global;
  /// <summary>
  /// Validate JSON Attribute.
  /// </summary>
  /// <seealso cref="System.Web.Http.Filters.ActionFilterAttribute" />
  public class ValidateJsonAttribute : System.Web.Http.Filters.ActionFilterAttribute
  {
    /// <summary>
    /// # Example
    ///   * "application/json"
    ///   * "application/json; charset=utf-8"
    ///   * "application/json; charset=us-ascii"
    /// </summary>
    private const string _mediaType = "application/json";

    /// <summary>
    /// Raises the event that occurs before the action method is invoked.
    /// </summary>
    /// <param name="actionContext">The HttpActionContext.</param>
    public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
    {
      HttpRequestMessage request = actionContext.Request;

      // # Only attempt to read content if it exists
      // I.e., POST or GET requests will not have posted content
      if (request.Content != null)
      {
        // MediaType excludes parameters such as charset, so "application/json; charset=utf-8"
        // still matches. A missing Content-Type or any other type skips the check.
        if (request.Content.Headers.ContentType?.MediaType == _mediaType)
        {
          // Blocks until the whole body has been read as text.
          string json = request.Content.ReadAsStringAsync().Result;

          // Validate JSON
          try
          {
            var token = JToken.Parse(json);
          }
          catch (JsonException)
          {
            // Bad JSON
            actionContext.Response = request.CreateErrorResponse(HttpStatusCode.BadRequest, Global.ErrorInvalidJSONFormat);

            // Setting Response ends the pipeline here, so the action and the base filter never
            // run.
            return;
          }
        }
      }

      base.OnActionExecuting(actionContext);
    }
  }
}
