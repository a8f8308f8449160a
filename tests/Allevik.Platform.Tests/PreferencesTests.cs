/*
 * Exercises the preferences API through signed-in clients: reading defaults, saving whole value
 * sets against a revision number, refusing foreign scopes and duplicate band menu items, saving
 * one field through its own route, and reporting the feature unavailable when SystemDb lacks its
 * table.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;

using static Allevik.Platform.Tests.Platform;

namespace Allevik.Platform.Tests;

[Collection("platform")]
public class PreferencesTests(Platform platform)
{
    /// <summary>
    /// Builds a complete values object in the shape the save route takes; bandMenu and
    /// additionalSettings stay null unless a test supplies them.
    /// </summary>
    static JsonObject Values(JsonNode? bandMenu = null, JsonNode? additional = null) => new()
    {
        ["bandMenuVisible"] = true, ["darkTheme"] = true, ["confirmExit"] = true, ["showReminders"] = true, ["showKpis"] = true, ["openInTabs"] = true, ["rememberFilters"] = true,
        ["showHints"] = true, ["sounds"] = false, ["bandMenu"] = bandMenu, ["compactGrid"] = false, ["wideLayout"] = true, ["additionalSettings"] = additional
    };

    [Fact]
    public async Task Preferences_start_from_defaults_and_save_with_a_revision_check()
    {
        var client = await platform.SignedIn(2);
        var first = await client.GetFromJsonAsync<JsonElement>("/api/preferences");
        // A fresh user starts at revision 0 with default values, where darkTheme is false, unlike
        // the true that Values sends.
        Assert.Equal((true, "2:1", 0), (first.GetProperty("available").GetBoolean(), first.GetProperty("scope").GetString(), first.GetProperty("revision").GetInt64()));
        Assert.False(first.GetProperty("values").GetProperty("darkTheme").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/preferences", new { values = Values(additional: new JsonObject { ["Tema"] = "koyu" }), revision = 0, scope = "2:1" })).Status);
        // Each save must quote the current revision, so 0 moves to 1 and then 1 moves to 2; here
        // the additionalSettings key tema is sent in a different case from the stored Tema.
        var (status, saved) = await Call(client, "/api/preferences", new { values = Values(additional: new JsonObject { ["tema"] = "açık", ["Dil"] = "tr" }), revision = 1, scope = "2:1" });
        Assert.Equal((HttpStatusCode.OK, 2), (status, saved.GetProperty("revision").GetInt32()));
        Assert.Equal(HttpStatusCode.Conflict, (await Call(client, "/api/preferences", new { values = Values(), revision = 1, scope = "2:1" })).Status);
        var read = await client.GetFromJsonAsync<JsonElement>("/api/preferences");
        Assert.Equal(2, read.GetProperty("revision").GetInt64());
        Assert.True(read.GetProperty("values").GetProperty("darkTheme").GetBoolean());
        // Keys match regardless of case and keep their first spelling while the value changes;
        // relaxed escaping lets the non-ASCII text compare as written.
        Assert.Equal("""{"Tema":"açık","Dil":"tr"}""", JsonSerializer.Serialize(read.GetProperty("values").GetProperty("additionalSettings"), new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    [Fact]
    public async Task Preferences_refuse_another_scope_and_a_repeated_band_menu_item()
    {
        var client = await platform.SignedIn(1);
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(client, "/api/preferences", new { values = Values(), revision = 0, scope = "2:1" })).Status);
        var item = new JsonObject { ["kind"] = "item", ["name"] = "Kasa", ["code"] = "4-1", ["moduleId"] = "m" };
        // DeepClone is needed because a JsonNode can belong to only one parent, and the same item
        // appearing twice in bandMenu is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(client, "/api/preferences", new { values = Values(new JsonArray(item, item.DeepClone())), revision = 0, scope = "1:1" })).Status);
    }

    [Fact]
    public async Task A_single_field_save_goes_through_its_route()
    {
        var client = await platform.SignedIn(1);
        // Other tests may already have saved for user 1, so the revision is read first; the
        // single-field route raises it by exactly one.
        var before = (await client.GetFromJsonAsync<JsonElement>("/api/preferences")).GetProperty("revision").GetInt64();
        var (status, saved) = await Call(client, "/api/preferences/category", new { category = "K1" });
        Assert.Equal((HttpStatusCode.OK, "K1", before + 1), (status, saved.GetProperty("values").GetProperty("koskaCategory").GetString(), saved.GetProperty("revision").GetInt64()));
    }

    [Fact]
    public async Task Preferences_without_their_table_are_unavailable()
    {
        // This host points SystemDb at a database without the preferences table, so sign-in and
        // company selection are done by hand on its own client.
        using var server = platform.Server.WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:SystemDb", platform.ConnectionString("SystemDbWithout008")));
        var client = server.CreateClient();
        (await client.PostAsJsonAsync("/api/auth/sign-in", new { userId = 1 })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/auth/company", new { companyId = 1 })).EnsureSuccessStatusCode();
        var body = await client.GetFromJsonAsync<JsonElement>("/api/preferences");
        Assert.False(body.GetProperty("available").GetBoolean());
        Assert.Equal("SystemDb için 008-WebPreferences.sql kurulumu gerekli.", body.GetProperty("reason").GetString());
    }
}
