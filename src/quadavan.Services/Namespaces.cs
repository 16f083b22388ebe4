// Namespaces that files of this project name in a using directive but that hold none of the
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
// Named in usings of the event, module and service-base files; no type of theirs lives there.
namespace quadavan.Application.Shared { }
namespace quadavan.Core.Utils { }
namespace quadavan.DataTransferObject { }
namespace quadavan.Models { }
namespace quadavan.ServiceCore.Api.UmsServiceClients.Utilities { }
namespace quadavan.ServiceCore.AspNetCore { }
namespace quadavan.ServiceCore.Interfaces { }
namespace quadavan.ServiceCore.Logging { }
namespace quadavan.ServiceCore.Model { }
namespace quadavan.ServiceCore.Plugins { }
namespace quadavan.ServiceCore.Redis { }
namespace quadavan.ServiceCore.Shared.Common { }
namespace quadavan.ServiceCore.Database { }
// Named in usings of ReportService.RegionOccupancy.cs, outside its namespace.
namespace ServiceCore.Shared.Common { }
namespace ServiceCore.Shared.Database { }
namespace ServiceCore.Shared.Messages { }
// Named in usings of other files of this project; the types they need live in quadavan.Services, quadavan.Core and the
// shared library.
namespace quadavan.Common { }
namespace quadavan.Configurations { }
namespace quadavan.DeviceDtos { }
namespace quadavan.Dtos { }
namespace quadavan.Entities.Xrm { }
namespace quadavan.EntityFrameworkCore.UmsClasses { }
namespace quadavan.RestHelper { }
namespace quadavan.Runtime { }
namespace quadavan.ServiceCommon.Messages { }
namespace quadavan.ServiceCore.Core { }
namespace quadavan.ServiceCore.Entities { }
namespace quadavan.ServiceCore.Messages.Notify { }
namespace quadavan.ServiceCore.Shared.Services { }
namespace quadavan.Zones { }
