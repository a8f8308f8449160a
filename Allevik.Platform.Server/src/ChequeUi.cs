/*
 * Serves the cheque and note screens over HTTP by checking access per request and then running one
 * store operation on an open company connection. Each service method picks a mode and a permission
 * name and passes a store call to With. With first runs Access, which checks the ERP setup and the
 * user's permission and builds the user and company context, and only then opens the company
 * connection. The endpoint classes bind routes to these methods, and Result turns known exceptions
 * into HTTP responses.
 */
namespace Allevik.Platform.Server;
/// <summary>
/// Holds no per-request state of its own, since each call to With builds a fresh context and
/// connection through the injected menu and settings.
/// </summary>
internal sealed class ChequeWorkspaceService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration config,IWebHostEnvironment environment)
{
 internal async Task<object> TrackingOptions(string mode,CancellationToken ct)
 {
  // canCreatePayments is true only for the mode "partial-notes", and the store result is returned
  // under "advanced".
  Allevik.Platform.Application.ChequeTrackingRules.Program(mode); var value=await With(mode,"Oku",s=>s.TrackingOptions(ct),ct); return new{advanced=value,canCreatePayments=mode=="partial-notes"};
 }
 internal Task<object> Tracking(string mode,Allevik.Platform.Application.ChequeTrackingFilter filter,CancellationToken ct)=>With(mode,"Oku",s=>s.Tracking(mode,filter,ct),ct);
 /// <summary>
 /// Both partial-note calls fix the mode to "partial-notes", so Access resolves that mode's program
 /// and needs only the read permission "Oku".
 /// </summary>
 internal Task<object> TrackingCommand(Allevik.Platform.Application.ChequeTrackingCommand input,CancellationToken ct)=>With("partial-notes","Oku",s=>s.TrackingCommand(input,ct),ct);
 internal Task<object> TrackingParts(int id,CancellationToken ct)=>With("partial-notes","Oku",s=>s.TrackingParts(id,ct),ct);
 /// <summary>
 /// The steps run in a set order. The program name comes from the tracking rules when the mode is a
 /// tracking mode, and from the workspace rules otherwise. Without a configured connection, or with
 /// Platform:ForceDemo on, a CardRuleException with status 409 stops the call. YukleAsync must run
 /// before AktifKullanici, SirketNo and AktifSirket are read, and a failed permission check throws
 /// before any system query.
 /// </summary>
 private async Task<ChequeWorkspaceContext> Access(string mode,string permission,CancellationToken ct)
 {
  string program=Allevik.Platform.Application.ChequeTrackingRules.IsMode(mode)?Allevik.Platform.Application.ChequeTrackingRules.Program(mode):Allevik.Platform.Application.ChequeWorkspaceRules.Program(mode); if(!settings.Configured || config.GetValue<bool>("Platform:ForceDemo"))throw new Allevik.Platform.Application.CardRuleException("Çek/senet ekranları için ERP şirket bağlantısı gerekir.",409);
  await menu.YukleAsync(ct); ErpIdentity user=menu.AktifKullanici;CustomerAccess access=await identities.CustomersAsync(user,menu.SirketNo,ct,program);if(!await identities.CustomerPermission(user,permission,ct,program)) throw new ErpAccessDeniedException();
  // Single requires exactly one user row, and likewise one company row below, so a missing or
  // duplicated ID throws.
  await using Microsoft.Data.SqlClient.SqlConnection system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);var userRow=(await SqlRowReader.Read(system,null,"SELECT * FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id))).Single();
  var company=(await SqlRowReader.Read(system,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id))).Single();
  // The "is true" pattern counts only a boolean true, so a null or DBNull column yields false;
  // admins always get secret access.
  var bank=new BankContext(menu.SirketNo,menu.AktifSirket.Id,user.Id,user.DisplayName,access);bool secret=user.Admin||userRow.GetValueOrDefault("GizliBelgeKullanimi") is true;
  // The company and user flags use the same "is true" rule, and a null name or department becomes
  // an empty string.
  var context=new ChequeReceiptContext(bank,secret,company.GetValueOrDefault("CekVeSenetlerCariHareketlereDetayliAktarilsin") is true,company.GetValueOrDefault("BelgelerdePlasiyerSecimiZorunlu") is true,company.GetValueOrDefault("AlisBelgelerindePlasiyerZorunlu") is true,Convert.ToString(company.GetValueOrDefault("Adi"))??"",Convert.ToString(userRow.GetValueOrDefault("AktifBolum"))??"",2,userRow.GetValueOrDefault("GizliBelgeOndeger") is true,company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true,null,null,true,false,false,false);
  return new ChequeWorkspaceContext(context,company.GetValueOrDefault("CekVeSenetKartlarindaKartlardanDurumDegistirilemesin") is true,user.Admin);
 }
 private void Verify(){}
 /// <summary>
 /// The company connection opens only after Access succeeds. The action is awaited inside the await
 /// using, so the connection stays open until the store finishes and is disposed even when the
 /// action throws.
 /// </summary>
 private async Task<object> With(string mode,string permission,Func<ChequeWorkspaceStore,Task<object>> action,CancellationToken ct)
 {var context=await Access(mode,permission,ct);await using var sql=menu.SirketBaglantisiOlustur();await sql.OpenAsync(ct);return await action(new ChequeWorkspaceStore(sql,context,settings.CommandTimeoutSeconds,Verify));}
 /// <summary>
 /// After the documents load, the add, edit and delete rights come from three separate permission
 /// checks, each against the workspace rules' program for the mode.
 /// </summary>
 internal async Task<object> List(string mode,int type,int cardId,CancellationToken ct){var value=await With(mode,"Oku",s=>s.List(mode,type,cardId,ct),ct);var user=menu.AktifKullanici;string program=Allevik.Platform.Application.ChequeWorkspaceRules.Program(mode);return new{documents=value,permissions=new{add=await identities.CustomerPermission(user,"Ekle",ct,program),edit=await identities.CustomerPermission(user,"Duzenle",ct,program),delete=await identities.CustomerPermission(user,"Cikar",ct,program)}};}
 /// <summary>
 /// Maps "cheques" to false and "notes" to true. Any other mode throws ArgumentException, which
 /// Result turns into 400 before any database access.
 /// </summary>
 private static bool CardMode(string mode)=>mode switch{"cheques"=>false,"notes"=>true,_=>throw new ArgumentException("Kart menüsü seçin.")};
 /// <summary>
 /// Copying or id 0 needs "Ekle", inspecting needs "Oku", and anything else needs "Duzenle". For
 /// example, id 5 with copy false and inspect true checks "Oku".
 /// </summary>
 internal Task<object> Open(string mode,int id,int type,bool copy,bool inspect,CancellationToken ct){bool note=CardMode(mode);return With(mode,copy||id==0?"Ekle":inspect?"Oku":"Duzenle",s=>s.Open(note,id,type,copy,ct),ct);}
 /// <summary>
 /// A zero Id means a new card and needs "Ekle", while an existing card needs "Duzenle".
 /// </summary>
 internal Task<object> Save(string mode,Allevik.Platform.Application.ChequeCardInput input,CancellationToken ct){bool note=CardMode(mode);return With(mode,input.Id==0?"Ekle":"Duzenle",s=>s.Save(note,input,ct),ct);}
 /// <summary>
 /// Only the action "delete" needs "Cikar", and every other command needs "Duzenle".
 /// </summary>
 internal Task<object> Command(string mode,Allevik.Platform.Application.ChequeCardCommand input,CancellationToken ct){bool note=CardMode(mode);return With(mode,input.Action=="delete"?"Cikar":"Duzenle",s=>s.Command(note,input,ct),ct);}
 internal Task<object> Numbers(string mode,int type,CancellationToken ct){bool note=CardMode(mode);return With(mode,"Ekle",s=>s.Numbers(note,type,ct),ct);}
 /// <summary>
 /// Skips CardMode, so the mode is only checked through the program lookup in Access.
 /// </summary>
 internal Task<object> Customers(string mode,string? search,CancellationToken ct){return With(mode,"Oku",s=>s.Customers(search,ct),ct);}
 internal Task<object> Related(string mode,int id,string kind,CancellationToken ct){bool note=CardMode(mode);return With(mode,"Oku",s=>s.Related(note,id,kind,ct),ct);}
 /// <summary>
 /// Passes the mode string through unchanged instead of the note flag, as RecordInfoDetail does
 /// too.
 /// </summary>
 internal Task<object> RecordInfo(string mode,int id,int page,string? search,CancellationToken ct)=>With(mode,"Oku",s=>s.RecordInfo(mode,id,page,search,ct),ct);
 internal Task<object> RecordInfoDetail(string mode,int id,int logId,CancellationToken ct)=>With(mode,"Oku",s=>s.RecordInfoDetail(mode,id,logId,ct),ct);
 /// <summary>
 /// A null input only reviews and needs "Oku", while a repair body needs "Duzenle".
 /// </summary>
 internal Task<object> StatusReview(string mode,ChequeStatusRepair? input,CancellationToken ct){bool note=CardMode(mode);return With(mode,input==null?"Oku":"Duzenle",s=>s.StatusReview(note,input,ct),ct);}
 internal Task<object> BankAudit(ChequeBankAudit input,CancellationToken ct)=>With("notes","Oku",s=>s.BankAudit(input,ct),ct);
 /// <summary>
 /// Report type 11 uses the "notes" mode and any other type uses "cheques". The store's object
 /// result is cast to ReportDataSnapshot, and amounts are written in words by ErpAmountWords'
 /// Turkish function.
 /// </summary>
 internal async Task<Allevik.Platform.Application.ReportDataSnapshot> Report(Allevik.Platform.Application.ReportPrintFilter input,ReportDataCatalog catalog,CancellationToken ct)
 {bool note=input.Type==11;return (Allevik.Platform.Application.ReportDataSnapshot)await With(note?"notes":"cheques","Oku",async s=>await s.Report(input,catalog,new ErpAmountWords(config).Turkish,ct),ct);}
}
internal static class ChequeTrackingEndpoints
{
 internal static void Map(WebApplication app)
 {
  // Every handler defers the service call into Result, so exceptions from Access or the store
  // become HTTP responses.
  app.MapGet("/api/cheque-tracking/{mode}/options",async(string mode,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.TrackingOptions(mode,ct)));
  app.MapPost("/api/cheque-tracking/{mode}",async(string mode,Allevik.Platform.Application.ChequeTrackingFilter filter,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.Tracking(mode,filter,ct)));
  // The literal path has one more segment than "{mode}", so the two POST routes do not collide.
  app.MapPost("/api/cheque-tracking/partial-notes/command",async(Allevik.Platform.Application.ChequeTrackingCommand input,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.TrackingCommand(input,ct)));
  app.MapGet("/api/cheque-tracking/partial-notes/{id:int}/parts",async(int id,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.TrackingParts(id,ct)));
 }
 /// <summary>
 /// The cheque and note cards of the modes "cheques" and "notes".
 /// </summary>
 internal static void MapCards(WebApplication app)
 {
  // A missing type defaults to 1 and a missing cardId to 0.
  app.MapGet("/api/cheque-cards/{mode}",async(string mode,int? type,int? cardId,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.List(mode,type??1,cardId??0,ct)));
  app.MapGet("/api/cheque-cards/{mode}/{id:int}",async(string mode,int id,int? type,bool? copy,bool? inspect,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.Open(mode,id,type??1,copy??false,inspect??false,ct)));
  app.MapPost("/api/cheque-cards/{mode}/save",async(string mode,Allevik.Platform.Application.ChequeCardInput input,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.Save(mode,input,ct)));
  app.MapPost("/api/cheque-cards/{mode}/command",async(string mode,Allevik.Platform.Application.ChequeCardCommand input,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.Command(mode,input,ct)));
  // The int constraint on {id} keeps "numbers", "customers" and "save" from matching the
  // card-by-id routes.
  app.MapGet("/api/cheque-cards/{mode}/numbers",async(string mode,int? type,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.Numbers(mode,type??1,ct)));
  app.MapGet("/api/cheque-cards/{mode}/customers",async(string mode,string? search,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.Customers(mode,search,ct)));
  app.MapGet("/api/cheque-cards/{mode}/{id:int}/related/{kind}",async(string mode,int id,string kind,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.Related(mode,id,kind,ct)));
  app.MapGet("/api/cheque-cards/{mode}/{id:int}/record-info",async(string mode,int id,int? page,string? search,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.RecordInfo(mode,id,page??1,search,ct)));
  app.MapGet("/api/cheque-cards/{mode}/{id:int}/record-info/{logId:int}",async(string mode,int id,int logId,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.RecordInfoDetail(mode,id,logId,ct)));
  // The body is nullable, and an absent body is passed on as null, which selects the read-only
  // review.
  app.MapPost("/api/cheque-cards/{mode}/status-review",async(string mode,ChequeStatusRepair? input,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.StatusReview(mode,input,ct)));
  app.MapPost("/api/cheque-cards/notes/bank-audit",async(ChequeBankAudit input,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.BankAudit(input,ct)));
 }
 /// <summary>
 /// Maps known exceptions to responses. ArgumentException gives 400 with its message,
 /// CardRuleException keeps its own status, access denial gives 403, a missing company gives 409,
 /// overflow gives 400, and SqlException gives 503 with its error number. Any other exception
 /// propagates.
 /// </summary>
 private static async Task<IResult> Result(Func<Task<object>> action)
 {try{return Results.Ok(await action());}catch(ArgumentException ex){return Results.BadRequest(new{message=ex.Message});}catch(Allevik.Platform.Application.CardRuleException ex){return Results.Problem(title:ex.Message,statusCode:ex.Status);}catch(ErpAccessDeniedException){return Results.Problem(title:"Çek/senet işlemi için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(OverflowException){return Results.BadRequest(new{message="Hesaplama sayısal sınırı aşıyor."});}catch(Microsoft.Data.SqlClient.SqlException ex){return Results.Problem(title:$"Çek/senet işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı.",statusCode:503);}}
}
/// <summary>
/// Optional members default to no expense, zero service, amount and warehouse ids, and an empty
/// Guid for RequestId.
/// </summary>
internal sealed record QuickNoteReturn(string Scope,DateTime Date,string Department,int BankId,int CustomerId,int SalespersonId,int[] NoteIds,string Version,bool Expense=false,int ServiceId=0,decimal ExpenseAmount=0,int WarehouseId=0,Guid RequestId=default);
