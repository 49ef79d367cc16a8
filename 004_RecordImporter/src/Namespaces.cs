// Namespaces that files import without using a type of them. Google's comes from its stand-in
// once that joins the build.
namespace Microsoft.Graph.ExternalConnectors { }
namespace Microsoft.Graph.CallRecords { }
namespace Google.Apis.Admin.Directory.directory_v1.Data { }
