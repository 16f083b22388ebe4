// Namespaces that files of this project name in a using directive but that hold none of the types those
// files use (the types they need live in quadavan.Services, quadavan.Core and the shared library).
// Declaring them here keeps those usings valid without editing the files.
namespace quadavan.Core.Services { }
namespace quadavan.Core.Access { }
namespace quadavan.ServiceCore.Configuration { }
