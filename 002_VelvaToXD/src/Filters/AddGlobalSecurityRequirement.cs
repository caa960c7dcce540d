/*
 * Replaces the document's top-level security list, dropping anything set before, with two separate
 * requirement objects: one for x-api-key and one for Authorization, each with an empty scope list.
 * In Swagger 2.0, separate entries in the security array are alternatives, so either credential
 * satisfies the requirement.
 */
using System.Collections.Generic;
using Swashbuckle.Swagger;
using System.Web.Http.Description;

namespace VelvaTo.XD.Filters
{
    public class AddGlobalSecurityRequirement : IDocumentFilter
    {
        public void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer)
        {
            swaggerDoc.security =
                new List<IDictionary<string, IEnumerable<string>>>
                {
                    new Dictionary<string, IEnumerable<string>>
                    {
                        {
                            "x-api-key",
                            new string[0]
                        }
                    },
                    new Dictionary<string, IEnumerable<string>>
                    {
                        {
                            "Authorization",
                            new string[0]
                        }
                    }
                };
        }
    }
}
