using System.Net.Mail;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record AutomaticUpdatePolicySave(string Scope, string Version, AutomaticUpdatePolicy Policy);
internal sealed record AutomaticUpdateRetry(string Scope, Guid RunId);
internal sealed record AutomaticUpdateManualStart(string Scope, string Version);

/// <summary>
/// The ERP's business log (dbo.IslemLoglari), written inside the caller's transaction.
/// </summary>
internal static class ErpBusinessLog
{
    internal static Task Write(SqlConnection connection, SqlTransaction transaction, int timeout, string company, int userId, string userName, int module, int form, int operation, string title, bool secret, CancellationToken ct, bool mobile, int? documentId, string detail) =>
        SqlRowReader.Read(connection, transaction, "INSERT dbo.IslemLoglari(SirketKodu,KullaniciId,KullaniciAdiSoyadi,Modul,Form,Islem,Baslik,GizliBelge,Mobil,BelgeId,Detay,Tarih) VALUES(@company,@user,@name,@module,@form,@operation,@title,@secret,@mobile,@document,@detail,SYSUTCDATETIME())", timeout, ct,
            ("@company", company), ("@user", userId), ("@name", userName), ("@module", module), ("@form", form), ("@operation", operation), ("@title", title), ("@secret", secret), ("@mobile", mobile), ("@document", documentId), ("@detail", detail));
    /// <summary>
    /// "İşlem: 5 · Sürüm: 2.1" for the pairs (İşlem, 5) and (Sürüm, 2.1).
    /// </summary>
    internal static string Fields(params (string Name, object? Value)[] pairs) => string.Join(" · ", pairs.Select(p => $"{p.Name}: {p.Value}"));
}

internal static class ReportMailTransport
{
    /// <summary>
    /// The addresses of a list written with commas, semicolons or line breaks. An empty list or a
    /// bad address throws ArgumentException.
    /// </summary>
    internal static IEnumerable<string> Parse(string addresses)
    {
        var list = addresses.Split([',', ';', '\r', '\n', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (list.Length == 0) throw new ArgumentException("E-posta adresi yok.");
        foreach (var address in list)
            if (!MailAddress.TryCreate(address, out var mail) || mail.Address != address) throw new ArgumentException($"E-posta adresi geçersiz: {address}");
        return list;
    }
}
