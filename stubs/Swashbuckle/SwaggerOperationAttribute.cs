// Stand-in for Swashbuckle.Swagger.Annotations.SwaggerOperationAttribute of Swashbuckle for
// ASP.NET Web API 5 (Swashbuckle.Core), which no registry here serves. Only the members the
// project calls.
using System;

namespace Swashbuckle.Swagger.Annotations
{
    /// <summary>
    /// Names the Swagger operation of an action. Both forms set the same value:
    /// [SwaggerOperation(operationId: "X")] and [SwaggerOperation(OperationId = "X")].
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class SwaggerOperationAttribute : Attribute
    {
        public SwaggerOperationAttribute(string operationId = null)
        {
            OperationId = operationId;
        }

        public string OperationId { get; set; }
    }
}
