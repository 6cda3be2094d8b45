// Namespaces that the Session tab's files name in `using` lines but that hold nothing (yet), so the
// using lines resolve. Declaring a namespace again elsewhere is harmless.
namespace ElteVo.Boot { }
namespace ElteVo.Core { }
namespace ElteVo.Core.Engine { }
namespace ElteVo.Core.Models { }
namespace ElteVo.Core.Networking { }
namespace ElteVo.Core.Security { }
namespace ElteVo.Core.Theme { }
namespace ElteVo.Models { }
namespace ElteVo.Network { }
namespace ElteVo.Services.Chat { }
namespace ElteVo.Services.PluginBridge { }
namespace ElteVo.Services.SignalR { }
namespace ElteVo.Services.SignalR.Payloads { }
namespace ElteVo.UI.Helpers { }
namespace ElteVo.UI.ViewModels { }
namespace ElteVo.UI.ViewModels.Tabs.Friends { }
namespace ElteVo.UI.ViewModels.Tabs.LeftRuntime { }
namespace ElteVo.UI.Views.Administration { }
namespace ElteVo.UI.Views.Dialogs { }
namespace ElteVo.UI.Views.Tabs.Friends { }
namespace ElteVo.UI.Views.Tabs.LeftRuntime { }
namespace ElteVo.UI.Views.Tabs.Right { }
namespace FendeNor.Engine.Audio { }
namespace FendeNor.Engine.FL { }
