/*
 * Serves the admin API for automatic and manual web updates. Every route registered in Map and
 * MapManual passes its handler to Result, which turns known exceptions into HTTP problem
 * responses. Handlers first reload the menu session, and all of them except MaintenanceNotice
 * require an admin. State-changing calls also compare the client's Scope with the current
 * user:company pair. Calendar checks open a connection to each company database and test working
 * hours against today's date in Europe/Istanbul, while policy, run, mail and session data go
 * through the shared store. Scheduled repeats the calendar test statically, without a session.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Allevik.Platform.Application;
using Allevik.Reporting.Infrastructure;
namespace Allevik.Platform.Server;
internal sealed class AutomaticUpdateService(FormMenu menu,ErpDatabaseSettings settings,SqlCompanyCatalog companies,AutomaticUpdateStore store)
{
    internal const string Code="99-022";
    /// <summary>
    /// Loads the session before reading it, because the user is only known after YukleAsync. A
    /// missing user and a non-admin user both end in ErpAccessDeniedException, which Result maps to
    /// 403.
    /// </summary>
    private async Task Demand(CancellationToken ct) {await menu.YukleAsync(ct);if(menu.AktifKullanici?.Admin!=true)throw new ErpAccessDeniedException();}
    /// <summary>
    /// Combines the user id and company id, so user 7 in company 3 gives "7:3". Clients send this
    /// back, and a request built under another login or company then fails with 409. It relies on
    /// the session having been loaded by Demand or YukleAsync first.
    /// </summary>
    private string Scope=>$"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";
    /// <summary>
    /// Returns the admins whose stored Email fails ReportMailTransport.Parse, so the page can warn
    /// before update mails are needed. An empty array means every admin address parsed.
    /// </summary>
    private async Task<string[]> MailWarnings(CancellationToken ct)
    {
        List<string> warnings=[];
        // Only an ArgumentException from Parse counts as a bad address. The admin is then listed
        // by name, or as "Admin" when the name is null or empty.
        foreach(var row in await store.Read("SELECT AdiSoyadi,Email FROM dbo.Kullanicilar WHERE AdminYetki=1",ct))try{ReportMailTransport.Parse(Convert.ToString(row["Email"])??"");}catch(ArgumentException){warnings.Add(row["AdiSoyadi"] is string{Length:>0}name?name:"Admin");}
        return warnings.ToArray();
    }
    /// <summary>
    /// Returns the ids of companies that have an active calendar valid today with at least one
    /// working-hour row, either weekly or from a non-closed exception day. Companies without such a
    /// calendar are left out.
    /// </summary>
    internal static async Task<int[]> Scheduled(ErpDatabaseSettings settings,SqlCompanyCatalog companies,CancellationToken ct)
    {
        // Only the calendar date matters, and it is taken in Europe/Istanbul, so the day changes
        // at Istanbul midnight and not at UTC or server-local midnight.
        List<int> ids=[];var today=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Europe/Istanbul").Date;
        foreach(var company in await companies.ListAsync(ct))
        {
            // Unlike Choices, a failed resolve, connect or query is not caught here, so one
            // unreachable company aborts the whole call.
            var(connection,database)=await companies.ResolveAsync(company.Id,ct);
            await using SqlConnection sql=new(connection);await sql.OpenAsync(ct);
            // TOP(1) is enough because only existence is needed. Calendars are matched on
            // SirketKodu against the resolved database value.
            var rows=await SqlRowReader.Read(sql,null,"""
SELECT TOP(1) t.Id FROM dbo.IsletmeCalismaTakvimi t WHERE t.SirketKodu=@company AND t.Aktif=1 AND t.GecerlilikBaslangici<=@today AND (t.GecerlilikBitisi IS NULL OR t.GecerlilikBitisi>=@today)
AND (EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiSaat s WHERE s.TakvimId=t.Id) OR EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiIstisna e JOIN dbo.IsletmeCalismaTakvimiIstisnaSaat s ON s.IstisnaId=e.Id WHERE e.TakvimId=t.Id AND e.Kapali=0))
""",settings.CommandTimeoutSeconds,ct,("@company",database),("@today",today));
            if(rows.Count>0)ids.Add(company.Id);
        }
        return ids.ToArray();
    }
    internal async Task<UpdateCompanyCalendarChoice[]> Choices(CancellationToken ct)
    {
        // Builds one entry per company even when its database fails. A failure yields an empty
        // calendar list plus a message, so the page can show every company.
        List<UpdateCompanyCalendarChoice> result=[];
        foreach(var company in await companies.ListAsync(ct))
        {
            try
            {
                var(connection,database)=await companies.ResolveAsync(company.Id,ct);
                await using SqlConnection sql=new(connection);
                await sql.OpenAsync(ct);
                // hasHours uses the same validity and hours test as Scheduled but keeps inactive
                // and out-of-range calendars in the list. active and hasHours are reported
                // separately, so callers must check both.
                var rows=await SqlRowReader.Read(sql,null,"SELECT t.Id id,t.Kod code,t.Ad name,t.Aktif active,CAST(CASE WHEN t.GecerlilikBaslangici<=@today AND (t.GecerlilikBitisi IS NULL OR t.GecerlilikBitisi>=@today) AND (EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiSaat s WHERE s.TakvimId=t.Id) OR EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiIstisna e JOIN dbo.IsletmeCalismaTakvimiIstisnaSaat es ON es.IstisnaId=e.Id WHERE e.TakvimId=t.Id AND e.Kapali=0)) THEN 1 ELSE 0 END AS bit) hasHours FROM dbo.IsletmeCalismaTakvimi t WHERE t.SirketKodu=@company ORDER BY t.Kod",settings.CommandTimeoutSeconds,ct,("@company",database),("@today",TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Europe/Istanbul").Date));
                result.Add(new(company.Id,company.Code,company.Name,company.Year,rows.ToArray(),true,null,true));
            }
            catch(SqlException ex)
            {
                // SQL Server errors 207 and 208 (invalid column or object name) mean the server
                // answered but the schema is behind. For those, the final flag is true and the
                // text asks for a database update. Any other number is shown as an access error
                // with its code.
                result.Add(new(company.Id,company.Code,company.Name,company.Year,[],false,ex.Number is 207 or 208 ?"Veritabanı güncelleme çalıştırınız.":$"Şirket veritabanına erişilemiyor. SQL hata kodu: {ex.Number}",ex.Number is 207 or 208));
            }
            catch(InvalidOperationException)
            {
                // Reached when the connection definition cannot be resolved or used. Both flags
                // are false, so the company counts neither as available nor as connected.
                result.Add(new(company.Id,company.Code,company.Name,company.Year,[],false,"Şirketin veritabanı bağlantı tanımını kontrol ediniz.",false));
            }
        }
        return result.ToArray();
    }
    internal async Task<object> Open(CancellationToken ct)
    {
        await Demand(ct);
        // Only the policy and its revision are read here; the third element of the stored tuple is
        // discarded.
        var(policy,revision,_)=await store.Policy(ct);
        var choices=await Choices(ct);
        // A company is ready only if it answered and has at least one calendar that is both active
        // and has hours today. The same rule is repeated in Save.
        var ready=choices.Where(c=>c.Available && c.Calendars.Any(t=>Convert.ToBoolean(t["active"])&&Convert.ToBoolean(t["hasHours"]))).Select(c=>c.Id).ToArray();
        return new{scope=Scope,policy,revision,calendars=choices,readyCalendarCompanyIds=ready,mailWarnings=await MailWarnings(ct),
            status=await store.Read("SELECT LastAgentAt,LastCheckedAt,NextCheckAt,LastAgentError FROM dbo.WebUpdatePolicy WHERE Id=1",ct),
            runs=await store.Read("SELECT TOP(30) Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message,BackupInfo FROM dbo.WebUpdateRun ORDER BY StartedAt DESC",ct),
            mails=await store.Read("SELECT TOP(100) RunId,Recipient,Status,Attempts,SentAt,LastError FROM dbo.WebUpdateMail ORDER BY Id DESC",ct)
        };
    }
    internal async Task<object> History(string from,string to,string? status,CancellationToken ct)
    {
        await Demand(ct);
        // Both dates must be exact yyyy-MM-dd and ordered, and a single day is allowed.
        // end==DateOnly.MaxValue is rejected because AddDays(1) below would overflow.
        if(!DateOnly.TryParseExact(from,"yyyy-MM-dd",out var start)||!DateOnly.TryParseExact(to,"yyyy-MM-dd",out var end)||end<start||end==DateOnly.MaxValue)throw new CardRuleException("Geçerli tarih aralığı seçiniz.",400);
        var zone=TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        // Turns the Istanbul-local days into a half-open UTC window [start 00:00, end+1 00:00), so
        // runs on the whole end day are included. A null status becomes '', which the SQL treats
        // as no filter.
        var runs=await store.Read("SELECT Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message FROM dbo.WebUpdateRun WHERE StartedAt>=@from AND StartedAt<@to AND (@status='' OR Status=@status) ORDER BY StartedAt DESC",ct,("@from",TimeZoneInfo.ConvertTimeToUtc(start.ToDateTime(TimeOnly.MinValue),zone)),("@to",TimeZoneInfo.ConvertTimeToUtc(end.AddDays(1).ToDateTime(TimeOnly.MinValue),zone)),("@status",status??""));
        return new{runs};
    }
    internal async Task<object> Detail(Guid id,CancellationToken ct)
    {
        await Demand(ct);
        // Anything other than exactly one row is reported as not found with 404.
        var rows=await store.Read("SELECT Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message,BackupInfo,StepLog,AuthorizedBy FROM dbo.WebUpdateRun WHERE Id=@id",ct,("@id",id));if(rows.Count!=1)throw new CardRuleException("Güncelleme kaydı bulunamadı.",404);var run=rows[0];
        var mails=await store.Read("SELECT Recipient,Status,Attempts,SentAt,LastError FROM dbo.WebUpdateMail WHERE RunId=@id ORDER BY Id",ct,("@id",id));
        return new{run,mails};
    }
    /// <summary>
    /// Picks only the latest succeeded, finished run; ties on FinishedAt fall back to StartedAt and
    /// then Id. It is returned only if the caller's id is not already in its AdminAcknowledgements
    /// JSON array. Entries that do not convert to int are ignored by TRY_CONVERT. When nothing
    /// qualifies, SingleOrDefault leaves notice null.
    /// </summary>
    internal async Task<object> LoginNotice(CancellationToken ct){await Demand(ct);var notice=(await store.Read("SELECT Id,Version,FinishedAt,Message FROM (SELECT TOP(1) Id,Version,FinishedAt,Message,AdminAcknowledgements FROM dbo.WebUpdateRun WHERE Status='Succeeded' AND FinishedAt IS NOT NULL ORDER BY FinishedAt DESC,StartedAt DESC,Id DESC) r WHERE NOT EXISTS(SELECT 1 FROM OPENJSON(r.AdminAcknowledgements) a WHERE TRY_CONVERT(int,a.value)=@user)",ct,("@user",menu.AktifKullanici!.Id))).SingleOrDefault();
        return new{scope=Scope,notice};}
    internal async Task<object> AcknowledgeNotice(AutomaticUpdateRetry input,CancellationToken ct){await Demand(ct);if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409);
        // The NOT EXISTS guard stops the same user id from being appended twice. A run that is not
        // succeeded and finished is left untouched, yet success is still returned.
        await store.Execute("UPDATE dbo.WebUpdateRun SET AdminAcknowledgements=JSON_MODIFY(AdminAcknowledgements,'append $',@user) WHERE Id=@id AND Status='Succeeded' AND FinishedAt IS NOT NULL AND NOT EXISTS(SELECT 1 FROM OPENJSON(AdminAcknowledgements) a WHERE TRY_CONVERT(int,a.value)=@user)",ct,("@id",input.RunId),("@user",menu.AktifKullanici!.Id));
        return new{success=true};}
    internal async Task<object> Save(AutomaticUpdatePolicySave input,CancellationToken ct){await Demand(ct);
        if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409);
        // An ArgumentException reaches the client as 400 with this message.
        if(input.Policy==null)throw new ArgumentException("Güncelleme ayarları geçersiz.");
        var all=await companies.ListAsync(ct);var choices=await Choices(ct);
        var badCompanies=choices.Where(c=>!c.Available).ToArray();
        // Automatic updates can be enabled only when every company's calendars could be read.
        // Saving a disabled policy is still allowed with unreachable companies.
        if(input.Policy.Enabled&&badCompanies.Length>0)throw new CardRuleException("Çalışma saatleri doğrulanamayan şirketler var: "+string.Join(", ",badCompanies.Select(c=>c.Code))+". Bağlantıları düzeltmeden otomatik güncelleme etkinleştirilemez.",409);
        var ready=choices.Where(c=>c.Available&&c.Calendars.Any(t=>Convert.ToBoolean(t["active"])&&Convert.ToBoolean(t["hasHours"]))).Select(c=>c.Id).ToArray();
        AutomaticUpdatePolicyRules.Validate(input.Policy,all.Select(c=>c.Id),ready);
        var old=(await store.Policy(ct)).Policy;
        // Each calendar binding is checked against live data. A company that failed in Choices may
        // keep only a binding already present in the stored policy, and only while the policy
        // stays disabled; anything else fails with 409.
        foreach(var binding in input.Policy.Calendars)
        {
            var choice=choices.Single(c=>c.Id==binding.CompanyId);
            if(!choice.Available)
            {
                if(input.Policy.Enabled||!old.Calendars.Contains(binding))throw new CardRuleException("Erişilemeyen şirket için yeni takvim seçimi doğrulanamaz: "+choice.Code,409);
                continue;
            }
            var(connection,database)=await companies.ResolveAsync(binding.CompanyId,ct);
            await using SqlConnection c=new(connection);await c.OpenAsync(ct);
            // The calendar is loaded with the full hours logic of BusinessHoursStore. When
            // enabling, it must have hours for today's Istanbul date, or the save fails with 400.
            var(hours,_)=await new BusinessHoursStore(c,settings.CommandTimeoutSeconds,database).Open(binding.CalendarId,null,ct);
            if(input.Policy.Enabled&&!AutomaticUpdateSchedule.HasHours(hours,DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Europe/Istanbul").Date)))throw new CardRuleException("Güncelleme için bütün şirketlerin etkin takvimleri seçilmelidir.",400);
        }
        // Runs only after every binding has passed, so a rejected binding leaves the stored policy
        // unchanged.
        await store.Save(input,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,ct);
        return new{success=true};
    }
    internal static void Map(WebApplication app)
    {
        MapManual(app);
        app.MapGet("/api/automatic-updates/login-notice",async(AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.LoginNotice(ct)));
        app.MapPost("/api/automatic-updates/acknowledge-notice",async(AutomaticUpdateRetry input,AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.AcknowledgeNotice(input,ct)));
        app.MapGet("/api/automatic-updates/history",async(string from,string to,string? status,AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.History(from,to,status,ct)));
        app.MapGet("/api/automatic-updates/runs/{id:guid}",async(Guid id,AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.Detail(id,ct)));
        app.MapGet("/api/automatic-updates",async(AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.Open(ct)));
        app.MapPost("/api/automatic-updates/save",async(AutomaticUpdatePolicySave input,AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.Save(input,ct)));
        // Retry and retry-mail share one handler; the flag tells the store whether to repeat the
        // update run or only its mails.
        app.MapPost("/api/automatic-updates/retry",async(AutomaticUpdateRetry input,AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.Retry(input,false,ct)));
        app.MapPost("/api/automatic-updates/retry-mail",async(AutomaticUpdateRetry input,AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.Retry(input,true,ct)));
    }
    internal async Task<object> Retry(AutomaticUpdateRetry input,bool mail,CancellationToken ct){await Demand(ct);if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409);await store.Retry(input.RunId,mail,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,ct);return new{success=true};}
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // Maps exceptions to problem responses: 403 for a non-admin, 409 for no selected company,
        // each CardRuleException's own status, and 400 for bad input. Exceptions not listed
        // propagate unchanged.
        try{return Results.Ok(await action.Invoke());}
        catch(ErpAccessDeniedException)
        {return Results.Problem(statusCode:403,detail:"Otomatik güncelleme yönetimi yalnız admin kullanıcılar içindir.");}
        catch(CompanySelectionRequiredException)
        {return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}
        catch(CardRuleException ex)
        {return Results.Problem(statusCode:ex.Status,detail:ex.Message);}
        catch(Exception ex) when(ex is ArgumentException or CryptographicException or FormatException)
        {return Results.Problem(statusCode:400,detail:ex is ArgumentException ?ex.Message:"Açık imza anahtarı veya veri biçimi geçersiz.");}
        catch(SqlException ex)
        {
            // 207 and 208 mean the update tables or columns are missing, and 4060 means the
            // requested database cannot be opened. Any other SQL error number is echoed back in
            // the message.
            return Results.Problem(statusCode:409,detail:ex.Number is 207 or 208 ?"Veritabanı güncelleme çalıştırınız.":ex.Number==4060?"İstenen veritabanı açılamadı. Şirket bağlantı tanımını ve SQL erişimini kontrol ediniz. SQL hata kodu: 4060":"Güncelleme verilerine erişilemedi. SQL hata kodu: "+ex.Number);
        }
    }
    internal async Task<object> RequestManual(AutomaticUpdateManualStart input,CancellationToken ct)
    {
        await Demand(ct);
        if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409);
        // Validates a copy of the stored policy with Enabled cleared and no ready-company list. A
        // manual start is judged on its settings, not on calendar readiness.
        var policy=(await store.Policy(ct)).Policy with {Enabled=false};
        AutomaticUpdatePolicyRules.Validate(policy,(await companies.ListAsync(ct)).Select(c=>c.Id));
        if(policy.ManifestUrl.Length==0||policy.PublicKeyPem.Length==0||policy.NotificationCompanyId==null)
            throw new CardRuleException("Güncelleme adresi, açık imza anahtarı ve SMTP şirketini tanımlayınız.",400);
        var choices=await Choices(ct);
        // Here ConnectionAvailable matters, not Available, so a company that only lacks update
        // tables (207 or 208) does not block a manual start. One whose database cannot be reached
        // at all does.
        var badCompanies=choices.Where(c=>!c.ConnectionAvailable).ToArray();
        if(badCompanies.Length>0)
            throw new CardRuleException("Kurulumda yedeklenecek şirket veritabanlarına erişilemiyor: "+string.Join(", ",badCompanies.Select(c=>c.Code))+". Önce şirket bağlantılarını düzeltiniz.",409);
        // The store creates the request and returns the id the client then polls and cancels with.
        var operationId=await store.RequestManual(input.Version,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,ct);
        return new{success=true,operationId};
    }
    internal async Task<object> CancelManual(AutomaticUpdateRetry input,CancellationToken ct){await Demand(ct);if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409);await store.CancelManual(input.RunId,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,ct);return new{success=true};}
    internal async Task<object> ManualState(CancellationToken ct)
    {
        await Demand(ct);
        // Gives the admin the pending manual request and the sessions still open, so progress
        // toward the logout wait can be shown.
        var pending=await store.PendingManual(ct);var sessions=await store.ActiveSessions(ct);return new{pending,activeSessions=sessions};
    }
    internal async Task<object> MaintenanceNotice(CancellationToken ct)
    {
        // Unlike Demand, any logged-in user passes here, because every user must see the logout
        // request.
        await menu.YukleAsync(ct);
        if(menu.AktifKullanici==null)
            throw new ErpAccessDeniedException();
        var pending=await store.PendingManual(ct);
        // A notice is built only while the pending request has status WaitingForLogout; any other
        // status or no pending request yields null.
        return new{notice=pending!=null && Equals(pending["Status"],"WaitingForLogout")?new{id=pending["Id"],version=pending["Version"],message="Güncelleme yapılacak. Çalışmalarınızı kaydedip Çıkış Yap komutuyla oturumunuzu kapatınız. Admin dahil tüm kullanıcıların çıkışı bekleniyor."}:null};
    }
    private static void MapManual(WebApplication app)
    {
        app.MapPost("/api/automatic-updates/start",async(AutomaticUpdateManualStart input,AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.RequestManual(input,ct)));
        app.MapPost("/api/automatic-updates/cancel",async(AutomaticUpdateRetry input,AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.CancelManual(input,ct)));
        // The update notice lives under /api/auth but still goes through Result, so a missing
        // session answers 403.
        app.MapGet("/api/automatic-updates/manual-state",async(AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.ManualState(ct)));app.MapGet("/api/auth/update-notice",async(AutomaticUpdateService s,CancellationToken ct)=>await Result(()=>s.MaintenanceNotice(ct)));
    }
}
