using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Allevik.SqlServerStandIn;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Allevik.Platform.Tests;

/// <summary>
/// The SQL Server stand-in with the setup scripts and the sample, and the server's real Program
/// pointed at it: admin 1 (with a picture), user 2, company 1 (database FIRMA1).
/// </summary>
public sealed class Platform : IDisposable
{
    /// <summary>
    /// Walks up from the test binaries' folder until it finds the one holding
    /// Allevik.Platform.slnx; all script paths are built from it.
    /// </summary>
    internal static readonly string Root = Up(AppContext.BaseDirectory);
    readonly StandInServer sql = new(Path.Combine(Path.GetTempPath(), "allevik-tests-" + Guid.NewGuid().ToString("N")), IPAddress.Loopback);
    internal readonly WebApplicationFactory<Allevik.Platform.Server.Program> Server;
    public Platform()
    {
        string Database(string name) => Path.Combine(Root, "Allevik.Platform.Server", "Database", name);
        string Sample(string name) => Path.Combine(Root, "stubs", "Sample", name);
        // Every Setup runs before Start, and each database's scripts are given schema first and
        // sample data last; SystemDbWithout008 is the same system database built without the 008
        // script.
        sql.Setup("SystemDb", Database("001-SystemDb.sql"), Database("008-WebPreferences.sql"), Sample("system-sample.sql"));
        sql.Setup("FIRMA1", Database("002-CompanyDb.sql"), Sample("company-sample.sql"));
        sql.Setup("SystemDbWithout008", Database("001-SystemDb.sql"), Sample("system-sample.sql"));
        sql.Start();
        Server = new WebApplicationFactory<Allevik.Platform.Server.Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:SystemDb", ConnectionString("SystemDb")));
    }
    /// <summary>
    /// The port is read after Start; ConnectRetryCount=0 makes a failed connection fail at once
    /// instead of retrying.
    /// </summary>
    internal string ConnectionString(string database) => $"Server=localhost,{sql.Port};Database={database};User ID=sa;Password=x;Encrypt=False;TrustServerCertificate=True;ConnectRetryCount=0";
    /// <summary>
    /// A null company skips choosing one, leaving the client only signed in; the factory's client
    /// keeps the sign-in cookies for later calls.
    /// </summary>
    internal async Task<HttpClient> SignedIn(int user, int? company = 1)
    {
        var client = Server.CreateClient();
        (await client.PostAsJsonAsync("/api/auth/sign-in", new { userId = user })).EnsureSuccessStatusCode();
        if (company is not null) (await client.PostAsJsonAsync("/api/auth/company", new { companyId = company })).EnsureSuccessStatusCode();
        return client;
    }
    /// <summary>
    /// A GET, or a POST of the body as JSON, optionally from another ERP program; the JSON answer, if any.
    /// </summary>
    internal static async Task<(HttpStatusCode Status, JsonElement Body)> Call(HttpClient client, string path, object? body = null, string? program = null)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (program is not null) request.Headers.Add("X-Erp-Program", program);
        var response = await client.SendAsync(request);
        // An answer without a JSON content type gives a default JsonElement, whose ValueKind is
        // Undefined.
        return (response.StatusCode, response.Content.Headers.ContentType?.MediaType?.Contains("json") == true ? await response.Content.ReadFromJsonAsync<JsonElement>() : default);
    }
    internal async Task<List<Dictionary<string, object?>>> Sql(string database, string sql, params (string, object?)[] args)
    {
        // Each call opens its own connection, which is closed when the method returns.
        await using var c = new Microsoft.Data.SqlClient.SqlConnection(ConnectionString(database)); await c.OpenAsync();
        return await Allevik.Platform.Server.SqlRowReader.Read(c, null, sql, 30, default, args);
    }
    /// <summary>
    /// User 2 with read (and edit) rights on an ERP program, limited to authority code Y9, so that
    /// C002 (Y1) stays hidden from it.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> LimitedUser(string program, bool edit = false) =>
        Sql("SystemDb", "INSERT dbo.KullaniciYetkileri(KullaniciId,ProgramKodu,Oku,Duzenle) VALUES(2,@program,1,@edit); IF NOT EXISTS(SELECT 1 FROM dbo.KullaniciCariKapsami WHERE KullaniciId=2 AND Tur=N'YetkiKodu') INSERT dbo.KullaniciCariKapsami(KullaniciId,SirketKodu,Tur,Deger) VALUES(2,N'FIRMA1',N'YetkiKodu',N'Y9')", ("@program", program), ("@edit", edit));
    public void Dispose() { Server.Dispose(); sql.Dispose(); }
    static string Up(string folder) => File.Exists(Path.Combine(folder, "Allevik.Platform.slnx")) ? folder : Up(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!);
}

/// <summary>
/// Test classes marked with the platform collection share one Platform instance and do not run in
/// parallel with each other.
/// </summary>
[CollectionDefinition("platform")]
public sealed class PlatformCollection : ICollectionFixture<Platform>;
