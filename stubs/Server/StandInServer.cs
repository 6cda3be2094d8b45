using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace ElteVo.StandIn;

/// <summary>A started stand-in server: its bound base URL (no trailing '/') and its in-memory store.</summary>
public sealed class RunningServer : IAsyncDisposable
{
    public WebApplication App { get; }
    public string Url { get; }
    public Store Store { get; }
    internal RunningServer(WebApplication app, string url, Store store) { App = app; Url = url; Store = store; }
    public async ValueTask DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }
}

public static class StandInServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>Builds the app: hub at /hub, OAuth stand-in, REST routes. --urls overrides the default loopback URL.</summary>
    public static WebApplication Build(string[] args, string? url = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var urls = url ?? builder.Configuration["urls"];
        builder.WebHost.UseUrls(string.IsNullOrWhiteSpace(urls) ? DefaultUrl : urls);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = Store.ShareLimit + 1024 * 1024);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = Store.ShareLimit + 1024 * 1024);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        builder.Services.AddDataProtection().UseEphemeralDataProtectionProvider();   // nothing written to disk

        var store = new Store();
        builder.Services.AddSingleton(store);
        builder.Services.AddAuthentication(StoreTokenHandler.Scheme)
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, StoreTokenHandler>(StoreTokenHandler.Scheme, null);
        builder.Services.AddAuthorization();
        builder.Services.AddSignalR(o =>
        {
            o.MaximumReceiveMessageSize = 32 * 1024 * 1024;
            o.EnableDetailedErrors = true;
        }).AddJsonProtocol(o =>
        {
            o.PayloadSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.PayloadSerializerOptions.PropertyNameCaseInsensitive = true;
        });
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNameCaseInsensitive = true);

        var app = builder.Build();
        store.Hub = app.Services.GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<BackendHub>>();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapHub<BackendHub>("/hub");
        OAuthRoutes.Map(app, store);
        RestRoutes.Map(app, store);
        return app;
    }

    /// <summary>Starts the server in-process (port 0 picks a free port) and returns the bound URL and the store.</summary>
    public static async Task<RunningServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var app = Build(Array.Empty<string>(), url);
        await app.StartAsync();
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new RunningServer(app, bound.TrimEnd('/'), app.Services.GetRequiredService<Store>());
    }
}
