using System.IO;
using System.Text.Json;
using ArmDot.Client;

namespace FenveMex;
/// <summary>
/// Manages secure storage of account credentials so they survive app restarts.
/// Passwords are Base64-encoded and stored in a local settings file.
/// </summary>
[HideStrings]
[ObfuscateControlFlow]
public static class CredentialManager
{
    private static string CredentialsPath => ElteVo.Storage.AppPaths.Combine("credentials.dat");

    public static void SaveCredentials(string username, string password, bool rememberMe)
    {
        try
        {
            // The password is kept only when rememberMe is true; otherwise an empty string is
            // saved.
            var data = new
            {
                Username = username,
                Password = rememberMe ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password)) : "",
                RememberMe = rememberMe,
                SavedAt = DateTime.UtcNow
            };
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            ElteVo.Storage.SecureStore.WriteAllText(CredentialsPath, json);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers cannot tell whether the save succeeded.
            FendeNor.Engine.Diagnostics.AppLogger.Trace($"[CredentialManager] Save failed ({CredentialsPath}): {ex.Message}");
        }
    }

    public static (string username, string password, bool rememberMe) LoadCredentials()
    {
        try
        {
            var json = ElteVo.Storage.SecureStore.ReadAllText(CredentialsPath);
            if (string.IsNullOrEmpty(json))
                return ("", "", false);
            
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            
            var username = root.TryGetProperty("Username", out var u) ? u.GetString() ?? "" : "";
            var encodedPass = root.TryGetProperty("Password", out var p) ? p.GetString() ?? "" : "";
            // A missing RememberMe counts as false, but a non-boolean value throws and the outer
            // catch returns all-empty credentials.
            var rememberMe = root.TryGetProperty("RememberMe", out var r) && r.GetBoolean();
            
            var password = "";
            if (!string.IsNullOrEmpty(encodedPass))
            {
                // Malformed Base64 yields an empty password rather than failing the load, so the
                // username is still returned.
                try { password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedPass)); }
                catch { password = ""; }
            }
            
            return (username, password, rememberMe);
        }
        catch (Exception ex)
        {
            FendeNor.Engine.Diagnostics.AppLogger.Trace($"[CredentialManager] Load failed: {ex.Message}");
            return ("", "", false);
        }
    }

    public static void ClearCredentials()
    {
        try
        {
            if (File.Exists(CredentialsPath))
                File.Delete(CredentialsPath);
        }
        catch (Exception) { }
    }

    public static bool HasValidCredentials()
    {
        var (username, password, rememberMe) = LoadCredentials();
        // All three must be present. A save with rememberMe false leaves the password empty, so it
        // never counts as valid.
        return rememberMe && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password);
    }
}
