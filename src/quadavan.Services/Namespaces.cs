// Namespaces that files of the services parts name in a using directive but that hold none of the
// types those files use (the types they need live in quadavan.Services and the shared library).
// Declaring them here keeps those usings valid without editing the files.
namespace quadavan.Services.Common { }
namespace quadavan.Services.ServiceComms { }
namespace quadavan.Services.WsServices { }
namespace quadavan.Services.UserMacro { }
namespace quadavan.Services.UserGroups { }
namespace quadavan.Services.UserAuthorityGroups { }
namespace quadavan.Services.SiteUploadInfo { }
namespace quadavan.Services.RetrieveConfig.Interfaces { }
namespace quadavan.Services.RequestMessages { }
namespace quadavan.Services.PanelProfiles { }
namespace quadavan.Services.Interfaces { }
namespace quadavan.Services.Host { }
namespace quadavan.Services.Devices { }
namespace quadavan.Services.Core { }
namespace RequestNetworkMessage { }
