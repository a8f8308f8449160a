/*
 * Stores and changes the state of automatic and manual web app updates in SQL Server: one policy
 * row, update runs with an appended JSON step log, and a queue of notification mails. Most methods
 * open a fresh connection from the system connection string, and the ones that change several rows
 * do so inside one transaction. Concurrent updaters are kept apart by the SQL application lock
 * that Lease takes, which stays held only while the connection it returns is open. Manual requests
 * and cancellations take that lease before opening their own transaction, and release it in a
 * finally block once the work is done.
 */
namespace Allevik.Platform.Server;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Text.Json;
internal sealed class AutomaticUpdateStore(ErpDatabaseSettings settings){
 /// <summary>
 /// Web defaults use camelCase property names and case-insensitive reading, so the Calendars JSON
 /// and the step log entries both follow that shape.
 /// </summary>
 internal static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
/// <summary>
/// Matches manual runs whose status is not one of the closed ones; the same condition is repeated
/// inline in PendingManual and RequestManual.
/// </summary>
internal const string ManualActive="Mode='Manual' AND Status NOT IN('Succeeded','Failed','Blocked','NoUpdate','Cancelled','Recovered','RetryAllowed')";
/// <summary>
/// Tries the session-owned exclusive lock without waiting; a result of zero or more means it was
/// granted. On success the caller owns the open connection, and disposing it releases the lock.
/// Returns null if another session holds the lock. On an exception the connection is disposed
/// before rethrowing.
/// </summary>
internal async Task<SqlConnection?> Lease(CancellationToken ct){var monitor=new SqlConnection(settings.SystemConnectionString);try{await monitor.OpenAsync(ct);var r=await SqlRowReader.Read(monitor,null,"DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N'Web App:AutomaticUpdate',@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0; SELECT @r Result",30,ct);if(Convert.ToInt32(r[0]["Result"])>=0)return monitor;await monitor.DisposeAsync();return null;}catch{await monitor.DisposeAsync();throw;}}
/// <summary>
/// Checks on the lease connection itself that the session still holds the lock in Exclusive mode,
/// and throws if it does not.
/// </summary>
internal async Task AssertLease(SqlConnection lease,CancellationToken ct){var mode=await SqlRowReader.Read(lease,null,"SELECT APPLOCK_MODE('public','Web App:AutomaticUpdate','Session') Mode",30,ct);if(!Equals(mode.Single()["Mode"],"Exclusive"))throw new InvalidOperationException("Güncelleme kilidi kaybedildi.");}
/// <summary>
/// Each call opens its own connection without a transaction, so separate calls are not atomic with
/// each other.
/// </summary>
internal async Task<List<Dictionary<string,object?>>>Read(string sql,CancellationToken ct,params(string,object?)[]args){using var c=new SqlConnection(settings.SystemConnectionString);await c.OpenAsync(ct);return await SqlRowReader.Read(c,null,sql,settings.CommandTimeoutSeconds,ct,args);} 
/// <summary>
/// Runs a statement through Read and discards any rows it returns.
/// </summary>
internal async Task Execute(string sql,CancellationToken ct,params(string,object?)[]args){await Read(sql,ct,args);} 
/// <summary>
/// Reads the single policy row (Single throws if row 1 is missing). ConfigVersion is returned as a
/// string and acts as the concurrency token that Save and RequestManual compare. A DBNull
/// NotificationCompanyId becomes null.
/// </summary>
internal async Task<(AutomaticUpdatePolicy Policy,string Version,int AuthorizedBy)> Policy(CancellationToken ct){
 var row=(await Read("SELECT * FROM dbo.WebUpdatePolicy WHERE Id=1",ct)).Single();
 return(new((bool)row["Enabled"],(string)row["ManifestUrl"],(string)row["PublicKeyPem"],JsonSerializer.Deserialize<UpdateCalendarBinding[]>((string)row["Calendars"],Json)!,row["NotificationCompanyId"]is int i?i:null),((Guid)row["ConfigVersion"]).ToString(),Convert.ToInt32(row["AuthorizedBy"]));
}
/// <summary>
/// Saves the policy only if the caller's version matches the stored one, like an optimistic lock.
/// </summary>
internal async Task Save(AutomaticUpdatePolicySave input,int user,string name,CancellationToken ct){
using var c=new SqlConnection(settings.SystemConnectionString);await c.OpenAsync(ct);
using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
// UPDLOCK with HOLDLOCK under serializable isolation keeps the row locked until commit, so two
// saves using the same version cannot both pass this check.
var current=(await SqlRowReader.Read(c,tx,"SELECT ConfigVersion FROM dbo.WebUpdatePolicy WITH(UPDLOCK,HOLDLOCK) WHERE Id=1",settings.CommandTimeoutSeconds,ct)).Single();if(((Guid)current["ConfigVersion"]).ToString()!=input.Version)throw new CardRuleException("Güncelleme ayarları değişti. Yeniden açın.",409);
// A new NEWID makes every other copy of the old version stale. Setting NextCheckAt to NULL clears
// the next scheduled check.
await SqlRowReader.Read(c,tx,"UPDATE dbo.WebUpdatePolicy SET Enabled=@enabled,ManifestUrl=@url,PublicKeyPem=@key,Calendars=@calendars,NotificationCompanyId=@company,AuthorizedBy=@user,UpdatedAt=SYSUTCDATETIME(),ConfigVersion=NEWID(),NextCheckAt=NULL WHERE Id=1", settings.CommandTimeoutSeconds,ct,("@enabled",input.Policy.Enabled),("@url",input.Policy.ManifestUrl),("@key",input.Policy.PublicKeyPem),("@calendars",JsonSerializer.Serialize(input.Policy.Calendars,Json)),("@company",input.Policy.NotificationCompanyId),("@user",user));
// The business log is written in the same transaction, so the log entry and the change commit or
// roll back together.
await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,1,"Otomatik güncelleme ayarları",false,ct,false,null,"Saat tanımlı şirketlerin kapanışından bir saat sonra · Etkin: "+input.Policy.Enabled);await tx.CommitAsync(ct); }
/// <summary>
/// Appends one step entry and updates the status. FinishedAt is set for the listed final statuses
/// and reset to NULL for any other. A null backups value keeps the stored BackupInfo. Example:
/// "Blocked" gives a step with level warning and a finish time.
/// </summary>
internal async Task State(Guid run,string status,string message,CancellationToken ct,string? backups=null)=>await Execute("UPDATE dbo.WebUpdateRun SET Status=@status,Message=@message,UpdatedAt=SYSUTCDATETIME(),BackupInfo=COALESCE(@backups,BackupInfo),StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)),FinishedAt=CASE WHEN @status IN('Succeeded','Failed','NeedsAttention','Recovered','Blocked','NoUpdate','Cancelled') THEN SYSUTCDATETIME() ELSE NULL END WHERE Id=@id", ct,("@id",run),("@status",status),("@message",message),("@backups",backups),("@step",JsonSerializer.Serialize(new{Time=DateTimeOffset.UtcNow,Status=status,Message=message,Level=status switch{"Failed"or"NeedsAttention"=>"error","Blocked"=>"warning","Succeeded"=>"success",_=>"info"}},Json)));
internal async Task ControlFailure(string message,CancellationToken ct){
 // Drops repeats: the same failure message logged as a failed Kontrol run in the last 15 minutes
 // produces no new run.
 var recent=await Read("SELECT TOP(1) Id FROM dbo.WebUpdateRun WHERE Version=N'Kontrol' AND Status='Failed' AND Message=@message AND StartedAt>DATEADD(minute,-15,SYSUTCDATETIME())",ct,("@message",message));
 if(recent.Count>0)return;var(_,_,user)=await Policy(ct);var id=Guid.NewGuid();
 // The run is inserted as Checking and then moved to Failed through State, so it gets a step entry
 // and a finish time just like other runs.
 await Execute("INSERT dbo.WebUpdateRun(Id,Version,Status,StartedAt,UpdatedAt,AuthorizedBy,Message,PolicySnapshot) VALUES(@id,N'Kontrol','Checking',SYSUTCDATETIME(),SYSUTCDATETIME(),@user,@message,N'{}')",ct,("@id",id),("@user",user),("@message",message));
 await State(id,"Failed",message,ct);
}
internal async Task Queue(Guid run,string subject,string body,CancellationToken ct)
{
using var c=new SqlConnection(settings.SystemConnectionString);await c.OpenAsync(ct);
using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
// The case-insensitive set merges recipients that differ only in letter case, and it starts with
// one fixed address.
var recipients=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"info@vendor.example"};
foreach(var row in await SqlRowReader.Read(c,tx,"SELECT Email FROM dbo.Kullanicilar WHERE AdminYetki=1", settings.CommandTimeoutSeconds, ct)){
 var candidates=Convert.ToString(row["Email"])?.Trim();
 if(!string.IsNullOrWhiteSpace(candidates)){
  // An Email value may hold several addresses. A value that Parse rejects with ArgumentException
  // is skipped instead of failing the whole queue.
  try{foreach(var email in ReportMailTransport.Parse(candidates))recipients.Add(email);}catch(ArgumentException){}
 }
}
foreach(var email in recipients)
{
// The locked existence check under serializable isolation means a second call for the same run and
// recipient adds no duplicate mail row.
await SqlRowReader.Read(c,tx,"IF NOT EXISTS(SELECT 1 FROM dbo.WebUpdateMail WITH(UPDLOCK,HOLDLOCK) WHERE RunId=@run AND Recipient=@email) INSERT dbo.WebUpdateMail(RunId,Recipient,Subject,Body) VALUES(@run,@email,@subject,@body)", settings.CommandTimeoutSeconds,ct,("@run",run),("@email",email),("@subject",subject),("@body",body));
}
await tx.CommitAsync(ct);
}
/// <summary>
/// Takes up to 20 of the oldest finished runs that have no mail rows at all. Once Queue inserts
/// their rows, those runs are no longer selected.
/// </summary>
internal async Task QueueCompleted(CancellationToken ct){var rows=await Read("SELECT TOP(20) Id,Version,Status,Message,UpdatedAt,AuthorizedBy FROM dbo.WebUpdateRun r WHERE Status IN('Succeeded','Failed','NeedsAttention','Recovered') AND NOT EXISTS(SELECT 1 FROM dbo.WebUpdateMail m WHERE m.RunId=r.Id) ORDER BY StartedAt",ct);
// Failed and any other status not listed fall through to the not-completed subject. UpdatedAt is
// treated as UTC and shown in Istanbul local time.
foreach(var row in rows){var id=(Guid)row["Id"];string result=row["Status"]switch{"Succeeded"=>"Güncelleme tamamlandı","Recovered"=>"Kurtarma doğrulandı","NeedsAttention"=>"Güncelleme inceleme bekliyor",_=>"Güncelleme tamamlanamadı"};await Queue(id,"Allevik ERP Web App · "+result,"Sürüm: "+row["Version"]+"\nSonuç: "+row["Message"]+"\nİşlem: "+row["Id"]+"\nZaman: "+TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind((DateTime)row["UpdatedAt"],DateTimeKind.Utc),TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul")).ToString("dd.MM.yyyy HH:mm:ss")+ "\nYetkilendiren admin ID: " + row["AuthorizedBy"] + "\nKaynak: Web App", ct);}}
/// <summary>
/// With mail set, resets the run's failed mails for another send. Otherwise it marks a failed run
/// as RetryAllowed.
/// </summary>
internal async Task Retry(Guid run,bool mail,int user,string name,CancellationToken ct)
{
using var c=new SqlConnection(settings.SystemConnectionString);await c.OpenAsync(ct);
using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
var rows=await SqlRowReader.Read(c,tx,"SELECT Version,Status FROM dbo.WebUpdateRun WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",settings.CommandTimeoutSeconds,ct,("@id",run));
// Throws if the run does not exist. The Failed status is required only for install retries, not
// for mail retries.
if(rows.Count!=1||!mail&&!Equals(rows[0]["Status"],"Failed"))throw new CardRuleException("Yalnız güvenle geri alınmış başarısız sürüm tekrar denenebilir; bakımda kalan işlem yerel kurtarma gerektirir.",409);
// The Status='Failed' filter in both statements means rows in any other state are left unchanged.
await SqlRowReader.Read(c,tx,mail?"UPDATE dbo.WebUpdateMail SET Status='Pending',Attempts=0,NextAttemptAt=SYSUTCDATETIME(),LastError=NULL WHERE RunId=@id AND Status='Failed'":"UPDATE dbo.WebUpdateRun SET StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)),Status='RetryAllowed',Message=N'ERP admin tarafından sonraki uygun aralıkta tekrar deneme onaylandı.',UpdatedAt=SYSUTCDATETIME() WHERE Id=@id AND Status='Failed'", settings.CommandTimeoutSeconds,ct,("@id",run),("@step",JsonSerializer.Serialize(new{Time=DateTimeOffset.UtcNow,Status="RetryAllowed",Message="ERP admin tarafından tekrar deneme onaylandı.",Level="info"},Json)));
await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,0,mail ? "Güncelleme bildirimi tekrar deneme" : "Güncelleme kurulumu tekrar deneme", false, ct, false, null, ErpBusinessLog.Fields(("İşlem",run),("Sürüm",rows[0]["Version"])));await tx.CommitAsync(ct);
}
/// <summary>
/// Returns the oldest open manual run, or null if there is none. TOP(1) ensures SingleOrDefault
/// never sees more than one row.
/// </summary>
internal async Task<Dictionary<string,object?>?>PendingManual(CancellationToken ct){var rows=await Read("SELECT TOP(1) Id,Status,AuthorizedBy,PolicySnapshot,Version,StartedAt FROM dbo.WebUpdateRun WHERE Mode='Manual' AND Status NOT IN('Succeeded','Failed','Blocked','NoUpdate','Cancelled','Recovered','RetryAllowed') ORDER BY StartedAt",ct);return rows.SingleOrDefault();}
/// <summary>
/// Counts only license sessions whose expiry is still in the future.
/// </summary>
internal async Task<int>ActiveSessions(CancellationToken ct){var rows=await Read("SELECT COUNT(*) Count FROM dbo.WebLicenseSession WHERE ExpiresAt>SYSUTCDATETIME()",ct);return Convert.ToInt32(rows.Single()["Count"]);}
internal async Task<Guid>RequestManual(string version,int user,string name,CancellationToken ct)
{
// Takes the updater lease first, so a busy updater is rejected at once with 409 before any
// transaction opens.
var lease=await Lease(ct)??throw new CardRuleException("Güncelleyici meşgul; durumu yenileyiniz.",409);
try{
using var c=new SqlConnection(settings.SystemConnectionString);
await c.OpenAsync(ct);using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
// A second, transaction-owned lock on the license seats waits up to 5 seconds and raises an error
// if it is not granted. It is released at commit or rollback.
await SqlRowReader.Read(c,tx,"DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=N'Web App license seats',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;IF @r<0 THROW 51001,'Web App update admission lock unavailable.',1;",30,ct);
var policy=(await SqlRowReader.Read(c,tx,"SELECT ConfigVersion,LastAgentAt,AgentProtocol FROM dbo.WebUpdatePolicy WITH(UPDLOCK,HOLDLOCK) WHERE Id=1",30,ct)).Single();
if(((Guid)policy["ConfigVersion"]).ToString()!=version)throw new CardRuleException("Güncelleme ayarları değişti; ekranı yenileyiniz.",409);
// The agent must report protocol 2 or higher and have checked in within three minutes. For
// example, a heartbeat four minutes before UtcNow is rejected.
if(Convert.ToInt32(policy["AgentProtocol"])<2||policy["LastAgentAt"]is not DateTime heartbeat||heartbeat<DateTime.UtcNow.AddMinutes(-3))
throw new CardRuleException("Elle güncellemeyi destekleyen Windows güncelleyicisi son 3 dakika içinde çalışmamış. Agent kurulumunu kontrol ediniz.",409);
// AND binds more tightly than OR, so this finds open manual runs and also runs in NeedsAttention
// of either mode.
var pending=await SqlRowReader.Read(c,tx,"SELECT Id FROM dbo.WebUpdateRun WHERE Mode='Manual' AND Status NOT IN('Succeeded','Failed','Blocked','NoUpdate','Cancelled','Recovered','RetryAllowed') OR Status='NeedsAttention'",30,ct);
if(pending.Count>0)throw new CardRuleException("Bekleyen veya yerel inceleme gerektiren güncelleme var.",409);
var id=Guid.NewGuid();
// Version holds the Kontrol placeholder, and the snapshot records which policy version was
// approved.
await SqlRowReader.Read(c,tx,"INSERT dbo.WebUpdateRun(Id,Version,Mode,Status,StartedAt,UpdatedAt,AuthorizedBy,Message,PolicySnapshot,StepLog) VALUES(@id,N'Kontrol','Manual','Requested',SYSUTCDATETIME(),SYSUTCDATETIME(),@user,N'Admin güncelleme talebi; imzalı sürüm kontrolü bekleniyor.',@snapshot,@steps)",30,ct,("@id",id),("@user",user),("@snapshot",JsonSerializer.Serialize(new{Policy=version,Source="manual"},Json)),("@steps",JsonSerializer.Serialize(new[]{new{Time=DateTimeOffset.UtcNow,Status="Requested",Message="Admin güncelleme talebi oluşturdu.",Level="info"}},Json)));
await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,0,"Elle güncelleme talebi",false,ct,false,null,"Web App · İşlem: "+id+" · Tüm oturumların çıkışı beklenecek.");
await tx.CommitAsync(ct);return id;
}finally{await lease.DisposeAsync();}
}
internal async Task CancelManual(Guid id,int user,string name,CancellationToken ct)
{
var lease=await Lease(ct)??throw new CardRuleException("Güncelleyici meşgul; durumu yenileyiniz.",409);
try{
using var c=new SqlConnection(settings.SystemConnectionString);await c.OpenAsync(ct);
// This uses the default isolation level, but UPDLOCK with HOLDLOCK still keeps the selected row
// locked until commit.
using var tx=(SqlTransaction)await c.BeginTransactionAsync(ct);
// Only manual runs still in Requested or WaitingForLogout can be cancelled.
var row=await SqlRowReader.Read(c,tx,"SELECT Id FROM dbo.WebUpdateRun WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND Mode='Manual' AND Status IN('Requested','WaitingForLogout')",30,ct,("@id",id));
if(row.Count!=1)throw new CardRuleException("Yalnız kontrol/çıkış bekleyen talep iptal edilebilir.",409);
await SqlRowReader.Read(c,tx,"UPDATE dbo.WebUpdateRun SET Status='Cancelled',FinishedAt=SYSUTCDATETIME(),UpdatedAt=SYSUTCDATETIME(),Message=N'Admin talebi iptal etti.',StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)) WHERE Id=@id",30,ct,("@id",id),("@step",JsonSerializer.Serialize(new{Time=DateTimeOffset.UtcNow,Status="Cancelled",Message="Admin talebi iptal etti.",Level="info"},Json)));
await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,0,"Elle güncelleme talebi iptali",false,ct,false,null,"Web App · İşlem: "+id);
await tx.CommitAsync(ct);
}finally{await lease.DisposeAsync();}
}
}
