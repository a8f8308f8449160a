using System.Security.Cryptography;

namespace Allevik.Platform.Application;

/// <summary>
/// The single automatic-update policy row (dbo.WebUpdatePolicy, Id=1).
/// </summary>
public sealed record AutomaticUpdatePolicy(bool Enabled, string ManifestUrl, string PublicKeyPem, UpdateCalendarBinding[] Calendars, int? NotificationCompanyId);

/// <summary>
/// The working-hours calendar of a company that an update waits for.
/// </summary>
public sealed record UpdateCalendarBinding(int CompanyId, int CalendarId);

public static class AutomaticUpdatePolicyRules
{
    /// <summary>
    /// The manifest URL must be an absolute http(s) address and the key an RSA public key in PEM,
    /// both required once enabled; each calendar binds a known company once, and an enabled policy
    /// only companies whose calendars are ready. A key that is not an RSA public key in PEM throws
    /// CryptographicException.
    /// </summary>
    public static void Validate(AutomaticUpdatePolicy policy, IEnumerable<int> companyIds, int[]? ready = null)
    {
        var known = companyIds.ToHashSet();
        if (policy.ManifestUrl is null || policy.PublicKeyPem is null || policy.Calendars is null) throw new ArgumentException("Güncelleme ayarları geçersiz.");
        if (policy.Enabled && (policy.ManifestUrl.Length == 0 || policy.PublicKeyPem.Length == 0)) throw new ArgumentException("Otomatik güncelleme için güncelleme adresi ve açık imza anahtarı gerekir.");
        if (policy.ManifestUrl.Length > 0 && !(Uri.TryCreate(policy.ManifestUrl, UriKind.Absolute, out var url) && url.Scheme is "https" or "http")) throw new ArgumentException("Güncelleme adresi geçersiz.");
        if (policy.PublicKeyPem.Length > 0)
        {
            // ImportFromPem throws ArgumentException for text without a key, and takes private keys too.
            using var key = RSA.Create();
            try { key.ImportFromPem(policy.PublicKeyPem); } catch (ArgumentException e) { throw new CryptographicException(e.Message, e); }
            if (!PemEncoding.TryFind(policy.PublicKeyPem, out var pem) || policy.PublicKeyPem[pem.Label] is not ("PUBLIC KEY" or "RSA PUBLIC KEY")) throw new CryptographicException("Not an RSA public key.");
        }
        if (policy.NotificationCompanyId is { } smtp && !known.Contains(smtp)) throw new ArgumentException("Bildirim şirketi bulunamadı.");
        if (policy.Calendars.Any(c => c is null || !known.Contains(c.CompanyId) || c.CalendarId <= 0) || policy.Calendars.DistinctBy(c => c.CompanyId).Count() != policy.Calendars.Length)
            throw new ArgumentException("Her şirket için bir geçerli takvim seçilebilir.");
        if (policy.Enabled && ready is not null && policy.Calendars.Any(c => !ready.Contains(c.CompanyId))) throw new ArgumentException("Çalışma saatleri tanımlı olmayan şirket takvimi seçilemez.");
    }
}
