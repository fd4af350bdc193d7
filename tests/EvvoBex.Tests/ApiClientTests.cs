using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using EvvoBex.App;
using EvvoBex.Stubs.Api;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace EvvoBex.Tests;

/// <summary>ApiClient as the app uses it, against the API stand-in on a free loopback port.</summary>
public class ApiClientTests : IAsyncLifetime
{
    private WebApplication _api = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        _api = ApiStub.Build(["--urls", "http://127.0.0.1:0"]);
        await _api.StartAsync();
        _url = _api.Urls.First();
        SecureStorage.DeleteDeviceToken();
    }

    public async Task DisposeAsync() => await _api.DisposeAsync();

    private async Task<ApiClient> ClientWithAccount(string code, DateTimeOffset expiresAt)
    {
        using var http = new HttpClient();
        var added = await http.PostAsJsonAsync(_url + "/stub/accounts", new { code, expiresAt });
        added.EnsureSuccessStatusCode();
        return new ApiClient { BaseUrl = _url };
    }

    [Fact]
    public async Task AnUnknownCodeIsRefusedAndStoresNoToken()
    {
        var api = new ApiClient { BaseUrl = _url };
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.ActivateAsync("AAAA-BBBB-CCCC-DDDD"));
        Assert.Equal("Invalid activation code", ex.Message);
        Assert.False(SecureStorage.HasToken);
    }

    [Fact]
    public async Task AnActivatedDeviceUsesTheApiUntilItIsDeactivated()
    {
        var expiresAt = DateTimeOffset.UtcNow.AddDays(30);
        var api = await ClientWithAccount("TEST-0000-0000-0001", expiresAt);

        var activated = await api.ActivateAsync("test-0000-0000-0001");
        Assert.Equal(activated.DeviceToken, SecureStorage.LoadDeviceToken());

        var status = await api.GetStatusAsync();
        Assert.Equal(expiresAt, DateTimeOffset.Parse(status.ExpiresAt));

        var servers = await api.GetServersAsync();
        Assert.Equal(["de-1", "nl-1"], servers.Select(s => s.Id));
        Assert.Equal("Germany", servers[0].Name);

        var auto = await api.ConnectAsync("auto");
        Assert.Equal("localhost:8443", auto.Server);
        Assert.Null(auto.RealitySni);
        var chosen = await api.ConnectAsync("nl-1");
        Assert.Equal(("localhost:8444", "cdn.example.com", "www.example.org"), (chosen.Server, chosen.Sni, chosen.RealitySni));
        Assert.NotEmpty(chosen.RealitySecret!);
        Assert.NotEqual(auto.Token, chosen.Token);
        await Assert.ThrowsAsync<ApiException>(() => api.ConnectAsync("xx-9"));

        var login = await api.GetAccountLoginTokenAsync();
        Assert.StartsWith("/account?token=", login.Url);

        var message = Assert.Single(await api.GetMessagesAsync());
        Assert.Equal("welcome", message.Id);

        await api.DeactivateAsync();
        await Assert.ThrowsAsync<UnauthorizedException>(api.GetStatusAsync);
    }

    [Fact]
    public async Task AnExpiredAccountCannotConnect()
    {
        var api = await ClientWithAccount("TEST-0000-0000-0002", DateTimeOffset.UtcNow.AddDays(-1));
        await api.ActivateAsync("TEST-0000-0000-0002");

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.ConnectAsync("auto"));
        Assert.Equal("Subscription expired", ex.Message);
    }

    [Fact]
    public async Task NothingListeningIsANetworkError()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var api = new ApiClient { BaseUrl = $"http://127.0.0.1:{port}" };
        var ex = await Assert.ThrowsAsync<ApiException>(api.GetMessagesAsync);
        Assert.StartsWith("Network error: ", ex.Message);
    }
}

public class PreferencesTests
{
    [Fact]
    public void ACorruptFileLoadsAsDefaultsAndTheBaseUrlIsSavedTrimmed()
    {
        new ApiClient { BaseUrl = "http://127.0.0.1:5080/" };
        Assert.Equal("http://127.0.0.1:5080", Preferences.Load().ApiBaseUrl);

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoBex", "preferences.json");
        File.WriteAllText(path, "{ not json");
        var prefs = Preferences.Load();
        Assert.Equal(new Preferences().ApiBaseUrl, prefs.ApiBaseUrl);
        Assert.True(prefs.KillSwitch);
    }
}
