// Namespaces the files name in a using directive and that hold nothing of their own.
namespace Dorsatix.Core.V2 { }
namespace Dorsatix.Core.Common.Utility { }
namespace Dorsatix.Core.Common.Cache { }
namespace Dorsatix.Core.Common.DataAccess { }
namespace Dorsatix.Core.Common.TimeUtils { }
namespace Dorsatix.Core.Common.Options { }
namespace Dorsatix.Data { }
namespace Dorsatix.IDO.ObjectModel { }
namespace Dorsatix.IDO.ObjectModel.Util { }
namespace Dorsatix.IDO.ObjectModel.Constraint { }
