// Namespaces of the add-on that files import but that hold no type the project uses yet. A namespace
// only exists in C# when something is declared in it, hence the markers.
namespace VelvaTo.XD.Designs { internal static class NamespaceMarker { } }
namespace VelvaTo.XD.Schemas { internal static class NamespaceMarker { } }
