namespace Allevik.Platform.Application;

/// <summary>
/// The cheque/note tracking lists and the program code of each.
/// </summary>
public static class ChequeTrackingRules
{
    static readonly Dictionary<string, string> Programs = new() { ["cheque-tracking"] = "4-2-5", ["note-tracking"] = "4-2-6", ["partial-notes"] = "4-2-7" };
    public static bool IsMode(string mode) => Programs.ContainsKey(mode);
    public static string Program(string mode) => Programs.TryGetValue(mode, out var program) ? program : throw new ArgumentException("Çek/senet takip listesi bilinmiyor.");
}

/// <summary>
/// The cheque and note card screens and the program code of each.
/// </summary>
public static class ChequeWorkspaceRules
{
    public const string Cheques = "4-2-1", Notes = "4-2-2";
    public static string Program(string mode) => mode switch { "cheques" => Cheques, "notes" => Notes, _ => ChequeTrackingRules.IsMode(mode) ? mode == "cheque-tracking" ? Cheques : Notes : throw new ArgumentException("Çek/senet ekranı bilinmiyor.") };
}

public sealed record ChequeTrackingFilter;

public sealed record ChequeTrackingCommand;

public sealed record ChequeCardInput(int Id);

public sealed record ChequeCardCommand(int Id, string Action);
