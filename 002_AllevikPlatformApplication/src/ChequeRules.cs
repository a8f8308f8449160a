namespace Allevik.Platform.Application;

public static class ChequeTrackingRules
{
    public static bool IsMode(string mode) => throw new NotImplementedException("Issue 7: cheque/note tracking.");
    public static string Program(string mode) => throw new NotImplementedException("Issue 7: cheque/note tracking.");
}

public static class ChequeWorkspaceRules
{
    public static string Program(string mode) => throw new NotImplementedException("Issue 7: cheque and note cards.");
}

public sealed record ChequeTrackingFilter;

public sealed record ChequeTrackingCommand;

public sealed record ChequeCardInput(int Id);

public sealed record ChequeCardCommand(int Id, string Action);
