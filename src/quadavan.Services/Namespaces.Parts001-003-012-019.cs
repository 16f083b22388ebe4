// Namespaces that some files of this project name in a using directive but that hold none of the
// types those files use (the types they need live in quadavan.Services, quadavan.Core and the shared
// library). Declaring them here keeps those usings valid without editing the files.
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
