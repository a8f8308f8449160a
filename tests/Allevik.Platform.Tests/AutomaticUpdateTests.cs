/*
 * Drives the automatic update endpoints and AutomaticUpdateStore against the shared Platform
 * fixture, with Platform.Sql seeding and reading SystemDb rows between requests. Tests add rows to
 * dbo.WebUpdateRun, dbo.Kullanicilar and dbo.Sirketler and change the one dbo.WebUpdatePolicy row,
 * and these persist across tests on the same fixture. Rows are therefore found by ids or messages
 * made fresh in each test, and any row that would change another test's outcome is removed
 * afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Allevik.Platform.Server;
using Microsoft.Extensions.DependencyInjection;

using static Allevik.Platform.Tests.Platform;

namespace Allevik.Platform.Tests;

[Collection("platform")]
public class AutomaticUpdateTests(Platform platform)
{
    /// <summary>
    /// One fresh RSA public key in SubjectPublicKeyInfo PEM, made when the class is first used; the
    /// policy tests save it as the valid key.
    /// </summary>
    static readonly string Key = RSA.Create().ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Inserts a finished run directly with the given status, stamped with SYSUTCDATETIME, and
    /// returns its id so a test can look the run up through the API.
    /// </summary>
    async Task<Guid> Run(string status, string mode = "Automatic") { var id = Guid.NewGuid(); await platform.Sql("SystemDb", "INSERT dbo.WebUpdateRun(Id,Version,Mode,Status,StartedAt,UpdatedAt,FinishedAt) VALUES(@id,N'2.0',@mode,@status,SYSUTCDATETIME(),SYSUTCDATETIME(),SYSUTCDATETIME())", ("@id", id), ("@mode", mode), ("@status", status)); return id; }

    [Fact]
    public async Task Non_admins_are_refused_everywhere_but_the_update_notice()
    {
        var client = await platform.SignedIn(2);
        // User 2 must get 403 from every admin GET and POST, while the user-facing update notice
        // at the end still answers 200.
        foreach (var path in new[] { "/api/automatic-updates", "/api/automatic-updates/login-notice", "/api/automatic-updates/history?from=2026-01-01&to=2026-01-02", $"/api/automatic-updates/runs/{Guid.NewGuid()}", "/api/automatic-updates/manual-state" })
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(path)).StatusCode);
        foreach (var path in new[] { "save", "retry", "retry-mail", "start", "cancel", "acknowledge-notice" })
            Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/api/automatic-updates/" + path, new { scope = "2:1", runId = Guid.NewGuid(), version = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/auth/update-notice")).StatusCode);
    }

    [Fact]
    public async Task The_policy_opens_with_calendars_and_mail_warnings_and_saves_with_its_checks()
    {
        // IF NOT EXISTS keeps reruns on the same database from adding a second admin with this
        // malformed address, which the policy page must list under mailWarnings.
        await platform.Sql("SystemDb", "IF NOT EXISTS(SELECT 1 FROM dbo.Kullanicilar WHERE AdiSoyadi=N'Hatalı Posta') INSERT dbo.Kullanicilar(AdiSoyadi,Email,AdminYetki) VALUES(N'Hatalı Posta',N'hatalı@',1)");
        var client = await platform.SignedIn(1);
        var (_, open) = await Call(client, "/api/automatic-updates");
        var version = open.GetProperty("revision").GetString();
        Assert.Equal([1], open.GetProperty("readyCalendarCompanyIds").EnumerateArray().Select(x => x.GetInt32()));
        Assert.Equal("T1", open.GetProperty("calendars")[0].GetProperty("calendars")[0].GetProperty("code").GetString());
        Assert.Contains("Hatalı Posta", open.GetProperty("mailWarnings").EnumerateArray().Select(x => x.GetString()));
        var policy = new { enabled = true, manifestUrl = "https://updates.example.com/manifest.json", publicKeyPem = Key, calendars = new[] { new { companyId = 1, calendarId = 1 } }, notificationCompanyId = 1 };
        // A random version stands for a stale revision and must give 409. The next call sends the
        // right revision with scope "2:1" instead of the "1:1" the accepted calls use, and must
        // also give 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Call(client, "/api/automatic-updates/save", new { scope = "1:1", version = Guid.NewGuid().ToString(), policy })).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Call(client, "/api/automatic-updates/save", new { scope = "2:1", version, policy })).Status);
        // Each bad key must give the same 400 and message: PEM armour around junk, text that is
        // not PEM at all, and an RSA private key instead of a public one.
        foreach (var key in new[] { "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----", "not a key", RSA.Create().ExportRSAPrivateKeyPem() })
        {
            var (status, refused) = await Call(client, "/api/automatic-updates/save", new { scope = "1:1", version, policy = policy with { publicKeyPem = key } });
            Assert.Equal((HttpStatusCode.BadRequest, "Açık imza anahtarı veya veri biçimi geçersiz."), (status, refused.GetProperty("detail").GetString()));
        }
        // While this extra company row exists, an otherwise valid save must give 409. The finally
        // removes the row even when the assert fails, because a leftover row would break the later
        // save and the other tests.
        await platform.Sql("SystemDb", "INSERT dbo.Sirketler(SirketKodu,Adi) VALUES(N'YOKDB',N'Erişilemeyen')");
        try { Assert.Equal(HttpStatusCode.Conflict, (await Call(client, "/api/automatic-updates/save", new { scope = "1:1", version, policy })).Status); }
        finally { await platform.Sql("SystemDb", "DELETE FROM dbo.Sirketler WHERE SirketKodu=N'YOKDB'"); }
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/automatic-updates/save", new { scope = "1:1", version, policy })).Status);
        var (_, saved) = await Call(client, "/api/automatic-updates");
        // A successful save must hand out a new revision, so the old one can no longer be used to
        // save.
        Assert.NotEqual(version, saved.GetProperty("revision").GetString());
        Assert.True(saved.GetProperty("policy").GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task History_detail_retries_and_the_login_notice()
    {
        var client = await platform.SignedIn(1);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(client, "/api/automatic-updates/history?from=2026-02-01&to=2026-01-01")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Call(client, $"/api/automatic-updates/runs/{Guid.NewGuid()}")).Status);
        var failed = await Run("Failed"); var succeeded = await Run("Succeeded");
        // Runs are stamped in UTC but history filters by the Istanbul calendar day, so "today" is
        // taken in that zone; near midnight UTC the two dates differ.
        var today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Istanbul").ToString("yyyy-MM-dd");
        Assert.Contains(failed, (await Call(client, $"/api/automatic-updates/history?from={today}&to={today}&status=Failed")).Body.GetProperty("runs").EnumerateArray().Select(r => r.GetProperty("Id").GetGuid()));
        // Only a failed run may be retried: the succeeded one gives 409, and the failed one then
        // reads back as RetryAllowed.
        Assert.Equal(HttpStatusCode.Conflict, (await Call(client, "/api/automatic-updates/retry", new { scope = "1:1", runId = succeeded })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/automatic-updates/retry", new { scope = "1:1", runId = failed })).Status);
        Assert.Equal("RetryAllowed", (await Call(client, $"/api/automatic-updates/runs/{failed}")).Body.GetProperty("run").GetProperty("Status").GetString());
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/automatic-updates/retry-mail", new { scope = "1:1", runId = succeeded })).Status);
        // Property names differ in case by endpoint: run and notice objects here use "Id" and
        // "Status", while /api/auth/update-notice uses "id", and the asserts depend on each.
        Assert.Equal(succeeded, (await Call(client, "/api/automatic-updates/login-notice")).Body.GetProperty("notice").GetProperty("Id").GetGuid());
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/automatic-updates/acknowledge-notice", new { scope = "1:1", runId = succeeded })).Status);
        Assert.Equal(JsonValueKind.Null, (await Call(client, "/api/automatic-updates/login-notice")).Body.GetProperty("notice").ValueKind);
    }

    [Fact]
    public async Task A_manual_update_needs_a_fresh_agent_and_waits_for_logout_until_cancelled()
    {
        // LastAgentAt is cleared so no agent counts as fresh, and the first start must be refused
        // with 409 until the heartbeat script below is run.
        await platform.Sql("SystemDb", "UPDATE dbo.WebUpdatePolicy SET ManifestUrl=N'https://updates.example.com/m.json',PublicKeyPem=@key,NotificationCompanyId=1,LastAgentAt=NULL WHERE Id=1", ("@key", Key));
        var admin = await platform.SignedIn(1); var user = await platform.SignedIn(2);
        var version = (await Call(admin, "/api/automatic-updates")).Body.GetProperty("revision").GetString();
        Assert.Equal(HttpStatusCode.Conflict, (await Call(admin, "/api/automatic-updates/start", new { scope = "1:1", version })).Status);
        await platform.Sql("SystemDb", File.ReadAllText(Path.Combine(Platform.Root, "stubs", "UpdaterAgent", "heartbeat.sql")));
        var (status, started) = await Call(admin, "/api/automatic-updates/start", new { scope = "1:1", version });
        Assert.Equal(HttpStatusCode.OK, status);
        var id = started.GetProperty("operationId").GetGuid();
        Assert.Equal(id, (await Call(admin, "/api/automatic-updates/manual-state")).Body.GetProperty("pending").GetProperty("Id").GetGuid());
        // A pending start alone shows ordinary users no notice; only after the run's status is set
        // straight to WaitingForLogout does user 2 see it.
        Assert.Equal(JsonValueKind.Null, (await Call(user, "/api/auth/update-notice")).Body.GetProperty("notice").ValueKind);
        await platform.Sql("SystemDb", "UPDATE dbo.WebUpdateRun SET Status='WaitingForLogout' WHERE Id=@id", ("@id", id));
        Assert.Equal(id, (await Call(user, "/api/auth/update-notice")).Body.GetProperty("notice").GetProperty("id").GetGuid());
        // Cancelling the waiting run must leave the admin's manual state with no pending
        // operation.
        Assert.Equal(HttpStatusCode.OK, (await Call(admin, "/api/automatic-updates/cancel", new { scope = "1:1", runId = id })).Status);
        Assert.Equal(JsonValueKind.Null, (await Call(admin, "/api/automatic-updates/manual-state")).Body.GetProperty("pending").ValueKind);
    }

    [Fact]
    public async Task The_store_records_a_control_failure_once_and_queues_one_mail_per_recipient_once()
    {
        var store = platform.Server.Services.GetRequiredService<AutomaticUpdateStore>();
        // The Guid makes the message unique, so the query below sees only the runs made by these
        // two calls and none from earlier runs of the suite.
        var message = "Manifest okunamadı " + Guid.NewGuid();
        await store.ControlFailure(message, default); await store.ControlFailure(message, default);
        var runs = await platform.Sql("SystemDb", "SELECT Id,Status,FinishedAt FROM dbo.WebUpdateRun WHERE Message=@m", ("@m", message));
        // Calling ControlFailure twice must leave exactly one row, marked Failed and with
        // FinishedAt set; Assert.Single fails before runs[0] is read.
        Assert.Equal(("Failed", true), (Assert.Single(runs)["Status"], runs[0]["FinishedAt"] is DateTime));
        await store.QueueCompleted(default); await store.QueueCompleted(default);
        var mails = await platform.Sql("SystemDb", "SELECT Recipient FROM dbo.WebUpdateMail WHERE RunId=@id ORDER BY Recipient", ("@id", runs[0]["Id"]));
        // Queueing twice must still give one mail per recipient for this run. Only the two
        // expected addresses may appear, so the admin with the malformed address added earlier
        // gets no mail.
        Assert.Equal(["ayse@example.com", "info@vendor.example"], mails.Select(m => m["Recipient"]));
    }
}
