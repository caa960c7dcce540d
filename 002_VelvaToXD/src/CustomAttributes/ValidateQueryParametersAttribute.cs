/*
 * Action filter that rejects a request with 400 when its query string contains a key that is not
 * one of the action method's parameter names, compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace VelvaTo.XD.CustomAttributes
{
  /// <summary>
  /// Validate Query Parameters Attribute.
  /// </summary>
  /// <seealso cref="System.Web.Http.Filters.ActionFilterAttribute" />
  [AttributeUsage(AttributeTargets.Method)]
  public class ValidateQueryParametersAttribute : ActionFilterAttribute
  {
    /// <summary>
    /// Raises the event that occurs before the action method is invoked.
    /// </summary>
    /// <param name="actionContext">The HttpActionContext.</param>
    public override void OnActionExecuting(HttpActionContext actionContext)
    {
      // If the descriptor is not a ReflectedHttpActionDescriptor, the allowed list is empty and
      // any query key is rejected.
      List<string> allowedParams = (actionContext.ActionDescriptor as ReflectedHttpActionDescriptor)?.MethodInfo.GetParameters().Select(p => p.Name).ToList() ?? new List<string>();
      // For example, with Get(int id), "?ID=1&page=2&page=3" reports "page, page". Repeated keys
      // appear once per occurrence.
      var invalidParams = actionContext.Request.GetQueryNameValuePairs().Select(kv => kv.Key).Where(k => !allowedParams.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();

      if (invalidParams.Any())
      {
        actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.BadRequest, "Invalid query parameter(s): " + string.Join(", ", invalidParams));
      }
    }
  }
}
