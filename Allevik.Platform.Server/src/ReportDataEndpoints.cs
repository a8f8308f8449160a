using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The data of a printed report, as the renderer (not part of this code) would take it: module 6
/// prints cheque/note receipts (types 3 and 13) and cards, module 2 a customer movement's receipt.
/// </summary>
internal static class ReportDataEndpoints
{
    internal static void Map(WebApplication app) => app.MapPost("/api/report-data", async (ReportPrintFilter filter, ReportDataCatalog catalog, IServiceProvider services, CancellationToken ct) =>
    {
        try
        {
            return Results.Ok(filter.Module switch
            {
                6 when filter.Type is 3 or 13 => await services.GetRequiredService<ChequeReceiptService>().Report(filter, catalog, ct),
                6 => await services.GetRequiredService<ChequeWorkspaceService>().Report(filter, catalog, ct),
                2 => await services.GetRequiredService<CustomerService>().Receipt(filter.DocumentId, ct),
                _ => throw new ArgumentException("Rapor modülü bilinmiyor.")
            });
        }
        catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Rapor için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(title: $"Rapor verisi okunamadı (SQL {e.Number}).", statusCode: 503); }
    });
}
