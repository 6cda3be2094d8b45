namespace ElteVo;

public static partial class Program
{
    /// <summary>The realtime client; the same object as <c>SignalRService.Instance</c>.</summary>
    public static global::ElteVo.Services.SignalRService.SignalRService SignalRService
        => global::ElteVo.Services.SignalRService.SignalRService.Instance;

    /// <summary>Cloud storage of chat and roulette files.</summary>
    public static global::ElteVo.Services.SignalRService.ChatFileService ChatFiles { get; } = new();
}
