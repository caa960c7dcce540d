// Stand-in for the filter contracts of Swashbuckle for ASP.NET Web API 5 (Swashbuckle.Core,
// namespace Swashbuckle.Swagger), which no registry here serves: IOperationFilter, IDocumentFilter
// and the SchemaRegistry they receive. Only the members the project calls.
using System.Web.Http.Description;

namespace Swashbuckle.Swagger
{
    /// <summary>
    /// Runs on each operation after the generator has built it.
    /// </summary>
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    /// <summary>
    /// Runs on the whole document after every operation has been built.
    /// </summary>
    public interface IDocumentFilter
    {
        void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer);
    }

    /// <summary>
    /// The schemas of one document. The stand-in describes types inline and registers none, so
    /// the registry has no members.
    /// </summary>
    public class SchemaRegistry
    {
    }
}
