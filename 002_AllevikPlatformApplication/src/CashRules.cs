namespace Allevik.Platform.Application;

public static class CashDocumentRules
{
    public static IEnumerable<int> Types => throw new NotImplementedException("Issue 9: cash movement descriptions.");
}

public static class CashRules
{
    public static string TypeName(int type) => throw new NotImplementedException("Issue 9: cash movement descriptions.");
}
