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
    public static void Validate(AutomaticUpdatePolicy policy, IEnumerable<int> companyIds, int[]? ready = null) => throw new NotImplementedException("Issue 5: automatic updates.");
}
