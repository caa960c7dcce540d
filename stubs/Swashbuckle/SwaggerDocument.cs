// Stand-in for the Swagger 2.0 document model of Swashbuckle for ASP.NET Web API 5
// (Swashbuckle.Core, namespace Swashbuckle.Swagger), which no registry here serves. Only the parts
// of the document the project's filters and the stand-in generator use. The lower-case field
// names are the JSON names.
using System.Collections.Generic;

namespace Swashbuckle.Swagger
{
    public class SwaggerDocument
    {
        public readonly string swagger = "2.0";

        public Info info;

        public string host;

        public string basePath;

        public IList<string> schemes;

        public IDictionary<string, PathItem> paths;

        public IDictionary<string, SecurityScheme> securityDefinitions;

        public IList<IDictionary<string, IEnumerable<string>>> security;
    }

    public class Info
    {
        public string version;

        public string title;
    }

    /// <summary>
    /// The operations of one path, one per HTTP method.
    /// </summary>
    public class PathItem
    {
        public Operation get;

        public Operation put;

        public Operation post;

        public Operation delete;

        public Operation patch;
    }

    public class Operation
    {
        public string operationId;

        public IList<Parameter> parameters;

        public IDictionary<string, Response> responses;
    }

    /// <summary>
    /// A path, query or body parameter of an operation. Path and query parameters carry a type,
    /// a body parameter a schema.
    /// </summary>
    public class Parameter
    {
        public string name;

        public string @in;

        public bool? required;

        public string type;

        public string format;

        public Schema schema;

        public object @default;
    }

    public class Schema
    {
        public string type;

        public string format;
    }

    public class Response
    {
        public string description;
    }

    /// <summary>
    /// A security definition; the project registers "apiKey" schemes sent in a header.
    /// </summary>
    public class SecurityScheme
    {
        public string type;

        public string description;

        public string name;

        public string @in;
    }
}
