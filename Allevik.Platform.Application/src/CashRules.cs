namespace Allevik.Platform.Application;

public static class CashDocumentRules
{
    /// <summary>
    /// The cash movement types (KasaHareketleri.Turu) that a cash box lists.
    /// </summary>
    public static IEnumerable<int> Types => CashRules.Names.Keys;
}

public static class CashRules
{
    internal static readonly Dictionary<int, string> Names = new()
    {
        [1] = "Cari Hesap Tahsilatı", [10] = "Cari Hesap Ödemesi", [30] = "Çek Tahsilatı", [31] = "Çek Ödemesi", [32] = "Senet Tahsilatı", [34] = "Senet Ödemesi",
        [35] = "Protestolu Senet Tahsilatı", [70] = "Bankaya Yatırılan", [71] = "Bankadan Çekilen", [72] = "Kredi Kartı Borç Ödemesi", [80] = "Muhasebe Hesabı Fişi",
        [90] = "Devir Fişi", [91] = "Kasa'lar Arası Virman"
    };
    /// <summary>
    /// The name of a cash movement type; blank for an unknown one.
    /// </summary>
    public static string TypeName(int type) => Names.GetValueOrDefault(type, "");
}
