// Namespaces of the framework that the code imports but takes nothing from. A namespace exists only
// with a type in it, so each holds a small internal marker.

namespace VelvaTo.Core.API
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.Business
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.Constants
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.DataLayer
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.HelpersAndUtilities
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.HelpersNew
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.Infra.Data
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.Infra.Objects
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.Infra.Objects.Filters
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.Parameters.Filters
{
    internal static class NamespaceMarker { }
}

namespace VelvaTo.Core.Web.Handlers
{
    internal static class NamespaceMarker { }
}
