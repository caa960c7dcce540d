// Stand-in for the Swagger generator of Swashbuckle for ASP.NET Web API 5 (Swashbuckle.Core,
// namespace Swashbuckle.Swagger), which no registry here serves. A minimal generator: one
// operation per action that Web API's ApiExplorer lists, then the registered operation and
// document filters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Description;
using Swashbuckle.Swagger.Annotations;

namespace Swashbuckle.Swagger
{
    public class SwaggerGenerator
    {
        private readonly IApiExplorer _apiExplorer;
        private readonly Info _info;
        private readonly IDictionary<string, SecurityScheme> _securityDefinitions;
        private readonly IEnumerable<IOperationFilter> _operationFilters;
        private readonly IEnumerable<IDocumentFilter> _documentFilters;

        public SwaggerGenerator(IApiExplorer apiExplorer, Info info, IDictionary<string, SecurityScheme> securityDefinitions, IEnumerable<IOperationFilter> operationFilters, IEnumerable<IDocumentFilter> documentFilters)
        {
            _apiExplorer = apiExplorer;
            _info = info;
            _securityDefinitions = securityDefinitions;
            _operationFilters = operationFilters;
            _documentFilters = documentFilters;
        }

        /// <summary>
        /// rootUrl is the scheme, host, port and virtual path the API is served under, for example
        /// http://127.0.0.1:8090.
        /// </summary>
        public SwaggerDocument GetSwagger(string rootUrl, string apiVersion)
        {
            var rootUri = new Uri(rootUrl);
            var schemaRegistry = new SchemaRegistry();

            var paths = new SortedDictionary<string, PathItem>(StringComparer.OrdinalIgnoreCase);
            foreach (ApiDescription apiDescription in _apiExplorer.ApiDescriptions)
            {
                string path = "/" + RelativePathWithoutQuery(apiDescription);
                if (!paths.TryGetValue(path, out PathItem pathItem))
                {
                    pathItem = new PathItem();
                    paths.Add(path, pathItem);
                }

                Operation operation = CreateOperation(apiDescription, path, schemaRegistry);
                switch (apiDescription.HttpMethod.Method.ToLowerInvariant())
                {
                    case "get": pathItem.get = operation; break;
                    case "put": pathItem.put = operation; break;
                    case "post": pathItem.post = operation; break;
                    case "delete": pathItem.delete = operation; break;
                    case "patch": pathItem.patch = operation; break;
                }
            }

            var swaggerDoc = new SwaggerDocument
            {
                info = _info,
                host = rootUri.Authority,
                basePath = rootUri.AbsolutePath != "/" ? rootUri.AbsolutePath : null,
                schemes = new List<string> { rootUri.Scheme },
                paths = new Dictionary<string, PathItem>(paths),
                securityDefinitions = _securityDefinitions.Count > 0 ? _securityDefinitions : null
            };

            foreach (IDocumentFilter filter in _documentFilters)
            {
                filter.Apply(swaggerDoc, schemaRegistry, _apiExplorer);
            }

            return swaggerDoc;
        }

        private Operation CreateOperation(ApiDescription apiDescription, string path, SchemaRegistry schemaRegistry)
        {
            SwaggerOperationAttribute swaggerOperation = apiDescription.ActionDescriptor.GetCustomAttributes<SwaggerOperationAttribute>().FirstOrDefault();

            var operation = new Operation
            {
                operationId = swaggerOperation?.OperationId
                    ?? apiDescription.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + apiDescription.ActionDescriptor.ActionName,
                parameters = apiDescription.ParameterDescriptions
                    .Where(p => p.Source != ApiParameterSource.Unknown)
                    .Select(p => CreateParameter(p, path))
                    .ToList(),
                responses = new Dictionary<string, Response> { { "200", new Response { description = "OK" } } }
            };
            if (operation.parameters.Count == 0)
            {
                operation.parameters = null;
            }

            foreach (IOperationFilter filter in _operationFilters)
            {
                filter.Apply(operation, schemaRegistry, apiDescription);
            }

            return operation;
        }

        private static Parameter CreateParameter(ApiParameterDescription parameterDescription, string path)
        {
            Type type = parameterDescription.ParameterDescriptor?.ParameterType ?? typeof(string);
            DescribeType(type, out string typeName, out string format);

            if (parameterDescription.Source == ApiParameterSource.FromBody)
            {
                return new Parameter
                {
                    name = parameterDescription.Name,
                    @in = "body",
                    required = true,
                    schema = new Schema { type = typeName, format = format }
                };
            }

            bool inPath = path.IndexOf("{" + parameterDescription.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isOptional = !inPath && parameterDescription.ParameterDescriptor != null && parameterDescription.ParameterDescriptor.IsOptional;
            return new Parameter
            {
                name = parameterDescription.Name,
                @in = inPath ? "path" : "query",
                required = !isOptional,
                type = typeName,
                format = format,
                @default = isOptional ? parameterDescription.ParameterDescriptor.DefaultValue : null
            };
        }

        private static void DescribeType(Type type, out string typeName, out string format)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            format = null;

            if (type == typeof(bool))
            {
                typeName = "boolean";
            }
            else if (type == typeof(byte) || type == typeof(short) || type == typeof(int))
            {
                typeName = "integer";
                format = "int32";
            }
            else if (type == typeof(long))
            {
                typeName = "integer";
                format = "int64";
            }
            else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                typeName = "number";
                format = type == typeof(float) ? "float" : "double";
            }
            else if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
            {
                typeName = "string";
                format = "date-time";
            }
            else if (type == typeof(string) || type == typeof(char) || type.IsEnum)
            {
                typeName = "string";
            }
            else
            {
                typeName = "object";
            }
        }

        /// <summary>
        /// ApiExplorer appends the query parameters to the path ("UXTables?tableName={tableName}").
        /// </summary>
        private static string RelativePathWithoutQuery(ApiDescription apiDescription)
        {
            string relativePath = apiDescription.RelativePath ?? string.Empty;
            int query = relativePath.IndexOf('?');
            return query >= 0 ? relativePath.Substring(0, query) : relativePath;
        }
    }
}
