using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// What GET /api/preferences answers: whether the store can be written, the user:company scope,
/// the stored revision, the values, and why the store is unavailable.
/// </summary>
internal sealed record PreferencesSnapshot(bool Available, string? Scope, long Revision, ErpPreferences Values, string? Reason);

internal sealed record PreferencesSave(ErpPreferences Values, long Revision, string? Scope);

/// <summary>
/// A user's web preferences in a company, stored as JSON in dbo.WebPreferences.PreferencesJson.
/// </summary>
internal sealed record ErpPreferences(bool BandMenuVisible, bool DarkTheme, bool ConfirmExit, bool ShowReminders, bool ShowKpis, bool OpenInTabs, bool RememberFilters, bool ShowHints, bool Sounds, List<BandMenuItem>? BandMenu, bool CompactGrid, bool WideLayout, Dictionary<string, JsonElement>? AdditionalSettings)
{
    public string? InflationYear { get; init; }
    public string? InflationMonth { get; init; }
    public Dictionary<string, JsonElement>? ReportFilterMemory { get; init; }
    public string? KoskaCategory { get; init; }
    public Dictionary<string, ReminderPreference>? ReminderStates { get; init; }
}

/// <summary>
/// A module, folder or menu item pinned to the band menu.
/// </summary>
internal sealed record BandMenuItem(string Kind, string? Name, string? Code, string? ModuleId);

internal sealed record ReminderPreference(bool Closed, DateTime? PostponedUntil);

internal sealed record InflationPeriodSave(string Year, string Month);
internal sealed record ReportFilterSave(string Key, JsonElement Values);
internal sealed record CategorySave(string Category);
internal sealed record ReminderSave(string Key, ReminderPreference Value, long Revision, string Scope);
