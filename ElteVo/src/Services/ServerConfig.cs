namespace ElteVo.Services;

/// <summary>Address of the backend (hub, REST, OAuth), from ELTEVO_SERVER_URL.</summary>
public static class ServerConfig
{
    public const string DefaultBaseUrl = "https://api.service.example";

    /// <summary>Backend base address without a trailing '/'.</summary>
    public static string BaseUrl => Normalize(Environment.GetEnvironmentVariable("ELTEVO_SERVER_URL"));

    private static string Normalize(string? value)
        => (string.IsNullOrWhiteSpace(value) ? DefaultBaseUrl : value.Trim()).TrimEnd('/');
}
