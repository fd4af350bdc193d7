/*
 * Wraps the VPN management HTTP API. Each endpoint method builds a request against the base URL,
 * adds the stored device token as a Bearer header unless the endpoint is public, and sends it
 * through ExecuteAsync. ExecuteAsync logs the call and turns network failures into ApiException
 * and 401 responses into UnauthorizedException. It also unwraps the ApiResponse envelope and
 * throws unless Success is true and Data is non-null. The base URL is read from Preferences when
 * the client is constructed and saved back to Preferences each time it is set. ActivateAsync saves
 * the device token that later authenticated calls read back from SecureStorage.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvvoBex.Shared;

namespace EvvoBex.App;

/// <summary>
/// HTTP client for the VPN management API.
/// </summary>
public class ApiClient
{
    private string _baseUrl;
    public string BaseUrl
    {
        get => _baseUrl;
        set
        {
            // Dropping the trailing slash lets the "/api/..." paths be appended directly; a base
            // ending in "/" would otherwise produce a double slash.
            _baseUrl = value.TrimEnd('/');
            // Persist the API URL
            var prefs = Preferences.Load();
            prefs.ApiBaseUrl = _baseUrl;
            prefs.Save();
        }
    }

    /// <summary>
    /// All calls on this instance share one client; a request that passes 15 seconds throws from
    /// SendAsync and becomes an ApiException in ExecuteAsync.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    public ApiClient()
    {
        _baseUrl = Preferences.Load().ApiBaseUrl;
    }

    // ---- Public endpoints ----

    public async Task<ActivateData> ActivateAsync(string code)
    {
        // The code is uppercased and spaces are removed, but dashes are kept; the device is
        // identified by the SecureStorage device id and the machine name.
        var request = new ActivateRequest
        {
            Code = code.ToUpperInvariant().Replace(" ", ""),
            DeviceId = SecureStorage.GetDeviceId(),
            DeviceName = Environment.MachineName,
            Platform = "windows",
        };
        // Sent without auth, because no device token exists before activation.
        var data = await PostAsync<ActivateRequest, ActivateData>("/api/activate", request, auth: false);

        // Save the device token for future requests
        SecureStorage.SaveDeviceToken(data.DeviceToken);
        return data;
    }

    // ---- Authenticated endpoints ----

    public Task<StatusData> GetStatusAsync()
        => GetAsync<StatusData>("/api/status");

    public Task<List<ServerInfo>> GetServersAsync()
        => GetAsync<List<ServerInfo>>("/api/servers");

    public Task<ConnectData> ConnectAsync(string serverId)
        => PostAsync<ConnectRequest, ConnectData>("/api/connect", new ConnectRequest { ServerId = serverId });

    /// <summary>
    /// The response data is discarded, but it must still arrive as a successful envelope with
    /// non-null Data, or ExecuteAsync throws.
    /// </summary>
    public async Task DeactivateAsync()
        => await PostAsync<object, DeactivateData>("/api/deactivate", null);

    /// <summary>
    /// Uses GetPublicAsync, so no Authorization header is attached.
    /// </summary>
    public Task<List<MessageInfo>> GetMessagesAsync()
        => GetPublicAsync<List<MessageInfo>>("/api/messages");

    public Task<LoginTokenData> GetAccountLoginTokenAsync()
        => PostAsync<object, LoginTokenData>("/api/account/login-token", null);

    // ---- HTTP helpers ----

    private async Task<T> GetAsync<T>(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        AddAuth(req);
        return await ExecuteAsync<T>(req);
    }

    private async Task<T> GetPublicAsync<T>(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        return await ExecuteAsync<T>(req);
    }

    private async Task<TResp> PostAsync<TBody, TResp>(string path, TBody? body, bool auth = true)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
        // A null body sends the POST with no content at all, which is how the deactivate and
        // login-token calls are made.
        if (body != null)
        {
            var json = JsonSerializer.Serialize(body);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        if (auth) AddAuth(req);
        return await ExecuteAsync<TResp>(req);
    }

    private void AddAuth(HttpRequestMessage req)
    {
        var token = SecureStorage.LoadDeviceToken();
        // With no stored token, the request is sent with no Authorization header.
        if (token != null)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    private async Task<T> ExecuteAsync<T>(HttpRequestMessage req)
    {
        Log.Info($"API: {req.Method} {req.RequestUri}");
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req);
        }
        catch (Exception ex)
        {
            Log.Error($"API: network error on {req.Method} {req.RequestUri}: {ex.Message}");
            throw new ApiException($"Network error: {ex.Message}");
        }

        // The body is read before the status is checked so it can be logged and parsed for an
        // error envelope.
        var content = await resp.Content.ReadAsStringAsync();
        Log.Info($"API: {req.Method} {req.RequestUri} -> {(int)resp.StatusCode} ({content.Length} chars)");

        // A 401 is checked before parsing, so its body is ignored.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            Log.Warn("API: 401 Unauthorized");
            throw new UnauthorizedException();
        }

        // Other error statuses are not rejected by code; the envelope decides. Malformed JSON
        // makes Deserialize throw JsonException, which propagates unchanged, while a literal null
        // body gives a null wrapper.
        var wrapper = JsonSerializer.Deserialize<ApiResponse<T>>(content);
        if (wrapper == null)
        {
            // Only the first 500 characters of the body are logged.
            Log.Error("API: failed to deserialize response: " + content[..Math.Min(content.Length, 500)]);
            throw new ApiException("Invalid response from server");
        }
        if (!wrapper.Success || wrapper.Data == null)
        {
            Log.Error("API: server error: " + (wrapper.Error ?? $"status {(int)resp.StatusCode}"));
            // Without an Error string the message falls back to the status code: a 500 gives
            // "Server error (500)".
            throw new ApiException(wrapper.Error ?? $"Server error ({(int)resp.StatusCode})");
        }

        return wrapper.Data;
    }
}

public class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}

/// <summary>
/// Because it derives from ApiException, a catch for ApiException also catches an expired session.
/// </summary>
public class UnauthorizedException : ApiException
{
    public UnauthorizedException() : base("Session expired. Please activate again.") { }
}
