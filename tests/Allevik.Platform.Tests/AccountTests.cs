/*
 * Exercises sign-in and the account photo over HTTP, each test on a client made from the shared
 * Platform fixture's server. The first test follows one client through the states its session
 * passes: 403 before sign-in, 409 once a user is signed in but no company is chosen, the photo
 * after both, and 403 again after sign-out.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace Allevik.Platform.Tests;

[Collection("platform")]
public class AccountTests(Platform platform)
{
    [Fact]
    public async Task Photo_answers_the_stored_picture_once_signed_in_with_a_company_chosen()
    {
        var client = platform.Server.CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/account/photo")).StatusCode);
        (await client.PostAsJsonAsync("/api/auth/sign-in", new { userId = 1 })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Conflict, (await client.GetAsync("/api/account/photo")).StatusCode);
        (await client.PostAsJsonAsync("/api/auth/company", new { companyId = 1 })).EnsureSuccessStatusCode();
        var photo = await client.GetAsync("/api/account/photo");
        // The expected bytes are the first uppercase 0x hex literal in the sample system script,
        // so that literal must stay the stored photo and come before any other.
        var stored = Convert.FromHexString(Regex.Match(File.ReadAllText(Path.Combine(Platform.Root, "stubs", "Sample", "system-sample.sql")), "0x([0-9A-F]+)").Groups[1].Value);
        Assert.Equal("image/png", photo.Content.Headers.ContentType?.MediaType);
        Assert.Equal(stored, await photo.Content.ReadAsByteArrayAsync());
        (await client.PostAsync("/api/auth/sign-out", null)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/account/photo")).StatusCode);
    }

    [Fact]
    public async Task Photo_is_empty_for_a_user_without_one() =>
        Assert.Equal(HttpStatusCode.NoContent, (await (await platform.SignedIn(2)).GetAsync("/api/account/photo")).StatusCode);

    [Fact]
    public async Task Sign_in_refuses_an_unknown_user_and_an_unknown_company()
    {
        var client = platform.Server.CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/api/auth/sign-in", new { userId = 99 })).StatusCode);
        (await client.PostAsJsonAsync("/api/auth/sign-in", new { userId = 2 })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/auth/company", new { companyId = 99 })).StatusCode);
    }
}
