/*
 * Starts the real server with no connection string, so it runs in demo mode, and checks that
 * preferences come back as a read-only default snapshot while cheque receipts are refused with a
 * rule error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Allevik.Platform.Tests;

/// <summary>
/// The server started through its real Program with no connection string: the demo mode.
/// </summary>
public class DemoServerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own server, which
    /// Dispose then releases.
    /// </summary>
    readonly WebApplicationFactory<Allevik.Platform.Server.Program> server = new();
    public void Dispose() => server.Dispose();

    [Fact]
    public async Task Preferences_answer_the_demo_snapshot()
    {
        var body = await server.CreateClient().GetFromJsonAsync<JsonElement>("/api/preferences");
        Assert.False(body.GetProperty("available").GetBoolean());
        Assert.Equal("Örnek ortam: ayarlar kaydedilemez.", body.GetProperty("reason").GetString());
        Assert.True(body.GetProperty("values").GetProperty("bandMenuVisible").GetBoolean());
    }

    [Fact]
    public async Task Cheque_receipts_answer_the_demo_rule_error()
    {
        var response = await server.CreateClient().GetAsync("/api/cheque-receipts/customers");
        // Conflict (409) is how the demo rule error reaches the client.
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Contains("Örnek ortamda çek bordrosu", await response.Content.ReadAsStringAsync());
    }
}
