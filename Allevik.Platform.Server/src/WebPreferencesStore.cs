/*
 * Keeps one JSON preferences document per user and company in dbo.WebPreferences and serves it
 * through minimal API endpoints. Each row carries a revision number that is used for optimistic
 * concurrency. Read fills and then reuses the cached snapshot in loaded; in demo mode, or when the
 * table is missing, it returns defaults marked as unavailable. Every write goes through SaveCore,
 * which re-checks scope and revision inside a serializable transaction, merges AdditionalSettings,
 * upserts the row and appends an audit row. Result turns the thrown exceptions into HTTP
 * responses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class WebPreferencesStore
{
    /// <summary>
    /// Disallow makes stored JSON that has a property ErpPreferences lacks throw JsonException,
    /// which Result reports as 409.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    readonly FormMenu menu;
    readonly ErpDatabaseSettings settings;
    readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    /// <summary>
    /// Once set, Read returns this snapshot without querying, so later database changes stay unseen
    /// until it is set to null or replaced by SaveCore.
    /// </summary>
    PreferencesSnapshot? loaded;
    public WebPreferencesStore(FormMenu menu, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
    { this.menu = menu; this.settings = settings; this.configuration = configuration; }
    /// <summary>
    /// GetValue&lt;bool&gt; yields false when Platform:ForceDemo is absent, so demo mode then
    /// depends only on settings.Configured.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    internal async Task<PreferencesSnapshot> Read(CancellationToken ct)
    {
        if (loaded is not null) return loaded;
        // The demo snapshot has a null scope and revision 0 and is marked unavailable; SaveCore
        // rejects demo writes on its own as well.
        if (Demo) return loaded = new(false, null, 0, new ErpPreferences(true, false, true, true, true, true, true, true, true, null, false, false, null), "Örnek ortam: ayarlar kaydedilemez.");
        // This is awaited before Command and Scope read the active user and company.
        await menu.YukleAsync(ct);
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // SQL error 208 (invalid object name) means the table is not there, so the catch below
        // returns defaults marked unavailable with a setup message instead of failing.
        try { using var q = Command(c); q.CommandText = "SELECT PreferencesJson,Revision FROM dbo.WebPreferences WHERE KullaniciId=@user AND SirketId=@company";
            using var r = await q.ExecuteReaderAsync(ct);
            // With no row the revision is 0, so the first save must send 0 and SaveCore then
            // inserts. Stored JSON of null throws ArgumentException, which becomes 400.
            return loaded = !await r.ReadAsync(ct) ? new(true, Scope, 0, new ErpPreferences(true, false, true, true, true, true, true, true, true, null, false, false, null), null)
                : new(true, Scope, r.GetInt64(1), JsonSerializer.Deserialize<ErpPreferences>(r.GetString(0), Json) ?? throw new ArgumentException("Ayar kaydı geçersiz."), null);
        }
        catch (SqlException e) when (e.Number == 208)
        { return loaded = new(false, Scope, 0, new ErpPreferences(true, false, true, true, true, true, true, true, true, null, false, false, null), "SystemDb için 008-WebPreferences.sql kurulumu gerekli."); }
    }
    /// <summary>
    /// For example, user 7 in company 3 gives "7:3". Clients send it back, and SaveCore rejects a
    /// save whose scope is not the current user and company.
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    internal async Task<PreferencesSnapshot> Save(PreferencesSave input, CancellationToken ct)
    {
        if (input.Values is null || input.Revision < 0) throw new ArgumentException("Ayarlar geçersiz.");
        if (input.Values.BandMenu is { Count: > 10 }) throw new ArgumentException("Bant menü en fazla 10 öğe içerebilir.");
        if (input.Values.BandMenu is { } refs)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in refs)
            {
                // Each entry needs a known kind, a non-blank name of at most 250 characters, and a
                // non-null code and module id of at most 100 characters each.
                if (item is null || item.Kind is not ("module" or "folder" or "item") || string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 250 ||
                    item.Code is null || item.Code.Length > 100 || item.ModuleId is null || item.ModuleId.Length > 100)
                    throw new ArgumentException("Bant menü öğesi geçersiz.");
                // Items are keyed by code, while modules and folders are keyed by module id plus
                // name, compared ordinally. For example, "item:A1" and "folder:M:Sales" can both
                // appear, but a second "item:A1" is rejected.
                var key = item.Kind + ":" + (item.Kind == "item" ? item.Code : item.ModuleId + ":" + item.Name);
                if (!keys.Add(key)) throw new ArgumentException("Bant menüde aynı öğe tekrarlanamaz.");
            }
        }
        // The revision here comes from the client and there is no retry, so a stale revision
        // surfaces as a 409.
        return await SaveCore(input, ct);
    }
    internal async Task<PreferencesSnapshot> SaveInflationPeriod(string year, string month, CancellationToken ct)
    {
        if (year is null || month is null || year.Length > 20 || month.Length > 20) throw new ArgumentException("Yıl/ay tercihi geçersiz.");
        // This may return the cached snapshot, so a stale revision ends in a 409 from SaveCore
        // without a retry.
        var current = await Read(ct);
        if (!current.Available) throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
        return await SaveCore(new PreferencesSave(current.Values with { InflationYear = year, InflationMonth = month }, current.Revision, current.Scope), ct);
    }
    internal async Task<PreferencesSnapshot> SaveReportFilter(string key, JsonElement values, CancellationToken ct)
    {
        // The size limit applies to the raw JSON text of the object, not to the number of its
        // members.
        if (key.Length > 100 || (!key.StartsWith("nostalgic-report:", StringComparison.Ordinal) && key != "purchase-console:warehouses") || values.ValueKind != JsonValueKind.Object || values.GetRawText().Length > 50000)
            throw new ArgumentException("Rapor filtre hafızası geçersiz.");
        // The loop runs attempts 0, 1 and 2. A 409 on the first two attempts is swallowed and the
        // loop re-reads the row, while the third 409 or any other exception propagates.
        for (var attempt = 0; ; attempt++)
        {
            // Clearing the cache forces Read to fetch the current revision from the database.
            loaded = null;
            var current = await Read(ct);
            if (!current.Available) throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
            // The dictionary is copied so the cached snapshot's values are not changed before the
            // write succeeds.
            var filters = current.Values.ReportFilterMemory?.ToDictionary(p => p.Key, p => p.Value) ?? new();
            // Clone detaches the element from the request's parsed document so it stays valid
            // after the request ends.
            filters[key] = values.Clone();
            try { return await SaveCore(new PreferencesSave(current.Values with { ReportFilterMemory = filters }, current.Revision, current.Scope), ct); }
            catch (CardRuleException e) when (e.Status == 409 && attempt < 2) { }
        }
    }
    internal async Task SaveKoskaCategory(string category, CancellationToken ct)
    {
        if (category.Length > 100) throw new ArgumentException("Kategori kodu geçersiz.");
        // This uses the same three-attempt retry as SaveReportFilter. Break runs only after a
        // successful write, and the endpoint then reads the cache that SaveCore set.
        for (var attempt = 0; ; attempt++)
        {
            loaded = null;
            var current = await Read(ct);
            if (!current.Available) throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
            try { await SaveCore(new PreferencesSave(current.Values with { KoskaCategory = category }, current.Revision, current.Scope), ct); }
            catch (CardRuleException e) when (e.Status == 409 && attempt < 2) { continue; }
            break;
        }
    }
    async Task<PreferencesSnapshot> SaveCore(PreferencesSave input, CancellationToken ct)
    {
        if (Demo) throw new ArgumentException("Örnek ortamda ayarlar kaydedilemez.");
        await menu.YukleAsync(ct);
        // The scope is checked after YukleAsync, so it compares against the active user and
        // company; a mismatch gives 403.
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // Serializable isolation together with UPDLOCK and HOLDLOCK holds the row, or its key
        // range when there is no row, until commit. A concurrent save therefore waits, then sees
        // the new revision and fails with 409.
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        using var cmd = Command(c); cmd.Transaction = tx;
        cmd.CommandText = "SELECT Revision,PreferencesJson FROM dbo.WebPreferences WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketId=@company";
        var revision = 0L; ErpPreferences? old = null;
        using (var r = await cmd.ExecuteReaderAsync(ct))
            if (await r.ReadAsync(ct)) { revision = r.GetInt64(0); old = JsonSerializer.Deserialize<ErpPreferences>(r.GetString(1), Json); }
        // A missing row counts as revision 0.
        if (revision != input.Revision) throw new CardRuleException("Ayarlar başka bir sekmede değişti. Yenileyip tekrar deneyin.", 409);
        // AdditionalSettings are merged rather than replaced: stored keys stay unless the input
        // repeats them case-insensitively. For example, stored {a:1,b:2} plus input {B:3} gives
        // {a:1,b:3}, and an empty result is stored as null.
        var additional = old?.AdditionalSettings?.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase) ?? new(StringComparer.OrdinalIgnoreCase);
        foreach (var p in input.Values.AdditionalSettings ?? new()) additional[p.Key] = p.Value;
        var merged = input.Values with { AdditionalSettings = additional.Count == 0 ? null : additional };
        cmd.Parameters.Add("@json", System.Data.SqlDbType.NVarChar, -1).Value = JsonSerializer.Serialize(merged, Json);
        cmd.Parameters.Add("@revision", System.Data.SqlDbType.BigInt).Value = revision + 1;
        // The name is cut to 230 characters so that, with the suffix added, it fits the
        // 250-character parameter.
        var name = menu.AktifKullanici.DisplayName; name = (name.Length > 230 ? name[..230] : name) + " · Web App";
        cmd.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 250).Value = name;
        // The update runs first; when it touches no row, an insert follows that relies on the
        // table's column order. An audit row is written on every save.
        cmd.CommandText = "UPDATE dbo.WebPreferences SET PreferencesJson=@json,Revision=@revision,Kaynak=N'Web App',DuzeltenKullaniciAdiSoyadi=@name,GuncellenmeZamaniUtc=SYSUTCDATETIME() WHERE KullaniciId=@user AND SirketId=@company; IF @@ROWCOUNT=0 INSERT dbo.WebPreferences VALUES(@user,@company,@json,@revision,N'Web App',@name,SYSUTCDATETIME()); INSERT dbo.WebPreferencesAudit(KullaniciId,SirketId,Revision,Kaynak,KullaniciAdiSoyadi,TarihUtc) VALUES(@user,@company,@revision,N'Web App',@name,SYSUTCDATETIME());";
        await cmd.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct);
        // The cache now holds exactly what was written, with the incremented revision.
        return loaded = new(true, Scope, revision + 1, merged, null);
    }
    internal async Task SaveReminder(string key, ReminderPreference value, long revision, string scope, CancellationToken ct)
    {
        var current = await Read(ct);
        if (!current.Available) throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409);
        // The client's scope and revision are checked against the possibly cached snapshot here,
        // and SaveCore checks them again against the row under lock.
        if (current.Scope != scope || current.Revision != revision) throw new CardRuleException("Anımsatmalar başka bir sekmede değişti. Yenileyip tekrar deneyin.", 409);
        var reminders = current.Values.ReminderStates?.ToDictionary(p => p.Key, p => p.Value) ?? new();
        reminders[key] = value;
        await SaveCore(new PreferencesSave(current.Values with { ReminderStates = reminders }, revision, scope), ct);
    }
    SqlCommand Command(SqlConnection c) { var q = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds }; q.Parameters.Add("@user", System.Data.SqlDbType.Int).Value = menu.AktifKullanici.Id; q.Parameters.Add("@company", System.Data.SqlDbType.Int).Value = menu.AktifSirket.Id; return q; }
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/preferences", (WebPreferencesStore store, CancellationToken ct) => Result(async () => await store.Read(ct)));
        app.MapPost("/api/preferences", (PreferencesSave input, WebPreferencesStore store, CancellationToken ct) => Result(async () => await store.Save(input, ct)));
        app.MapPost("/api/preferences/inflation-period", (InflationPeriodSave input, WebPreferencesStore store, CancellationToken ct) => Result(async () => await store.SaveInflationPeriod(input.Year, input.Month, ct)));
        app.MapPost("/api/preferences/report-filter", (ReportFilterSave input, WebPreferencesStore store, CancellationToken ct) => Result(async () => await store.SaveReportFilter(input.Key, input.Values, ct)));
        // The category and reminder endpoints answer with Read, which returns the snapshot that
        // SaveCore just cached.
        app.MapPost("/api/preferences/category", (CategorySave input, WebPreferencesStore store, CancellationToken ct) => Result(async () => { await store.SaveKoskaCategory(input.Category, ct); return await store.Read(ct); }));
        app.MapPost("/api/preferences/reminder", (ReminderSave input, WebPreferencesStore store, CancellationToken ct) => Result(async () => { await store.SaveReminder(input.Key, input.Value, input.Revision, input.Scope, ct); return await store.Read(ct); }));
    }
    /// <summary>
    /// Access denial becomes 403, missing company selection and unreadable stored JSON become 409,
    /// rule errors use their own status, invalid input becomes 400 and SQL failures become 503.
    /// </summary>
    static async Task<IResult> Result(Func<Task<PreferencesSnapshot>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (JsonException) { return Results.Problem(statusCode: 409, detail: "Saklanan ayarlar okunamadı."); }
        catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Ayar kaydına erişilemiyor. SystemDb ayar tablolarını kontrol edin."); }
    }
}
