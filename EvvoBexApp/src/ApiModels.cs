using System.Text.Json.Serialization;

namespace EvvoBex.App;

// --- Envelope of every API reply ---

public class ApiResponse<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

// --- Requests and replies ---

public class ActivateRequest
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = "";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";
}

public class ActivateData
{
    [JsonPropertyName("deviceToken")]
    public string DeviceToken { get; set; } = "";
}

public class StatusData
{
    [JsonPropertyName("expiresAt")]
    public string ExpiresAt { get; set; } = "";
}

public class ServerInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}

public class ConnectRequest
{
    [JsonPropertyName("serverId")]
    public string ServerId { get; set; } = "";
}

public class ConnectData
{
    /// <summary>Server address as host:port.</summary>
    [JsonPropertyName("server")]
    public string Server { get; set; } = "";

    [JsonPropertyName("sni")]
    public string Sni { get; set; } = "";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("realitySni")]
    public string? RealitySni { get; set; }

    [JsonPropertyName("realitySecret")]
    public string? RealitySecret { get; set; }
}

public class DeactivateData
{
}

public class MessageInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
}

public class LoginTokenData
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}
