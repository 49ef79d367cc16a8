// Namespaces that files import without using a type of them.
namespace Microsoft.Graph.ExternalConnectors { }
namespace Microsoft.Graph.CallRecords { }
