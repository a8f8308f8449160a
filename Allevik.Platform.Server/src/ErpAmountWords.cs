namespace Allevik.Platform.Server;

/// <summary>
/// Amounts in Turkish words, as printed on receipts: 1250.50 is "bin iki yüz elli Türk Lirası elli
/// Kuruş".
/// </summary>
internal sealed class ErpAmountWords(IConfiguration configuration)
{
    static readonly string[] Ones = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"], Tens = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    static readonly (long Size, string Name)[] Groups = [(1_000_000_000_000, "trilyon"), (1_000_000_000, "milyar"), (1_000_000, "milyon"), (1000, "bin")];
    static string Hundreds(long n) => string.Join(' ', new[] { n >= 200 ? Ones[n / 100] + " yüz" : n >= 100 ? "yüz" : "", Tens[n / 10 % 10], Ones[n % 10] }.Where(w => w.Length > 0));
    /// <summary>
    /// A whole number in words; zero is "sıfır", and a thousand is "bin", not "bir bin".
    /// </summary>
    static string Words(long n)
    {
        if (n == 0) return "sıfır";
        List<string> words = [];
        foreach (var (size, name) in Groups) if (n >= size) { words.Add(size == 1000 && n / size == 1 ? name : Hundreds(n / size) + " " + name); n %= size; }
        if (n > 0) words.Add(Hundreds(n));
        return string.Join(' ', words);
    }
    static (long Whole, long Cents) Split(decimal amount) { var a = Math.Round(Math.Abs(amount), 2); return ((long)Math.Truncate(a), (long)((a - Math.Truncate(a)) * 100)); }
    internal string Turkish(decimal amount) { var (whole, cents) = Split(amount); return Words(whole) + " Türk Lirası" + (cents > 0 ? " " + Words(cents) + " Kuruş" : ""); }
    internal string Foreign(decimal amount, string currency) { var (whole, cents) = Split(amount); return (Words(whole) + " " + currency).TrimEnd() + (cents > 0 ? " " + Words(cents) + " Cent" : ""); }
    /// <summary>
    /// The named legacy routines: the words before the decimal comma, and after it (with a leading
    /// space, empty without cents).
    /// </summary>
    internal string Invoke(string routine, decimal amount) => routine switch
    {
        "YaziyaCevirYeniVirguldenOnce" => Words(Split(amount).Whole),
        "YaziyaCevirYeniVirguldenSonra" => Split(amount).Cents is var cents and > 0 ? " " + Words(cents) : "",
        _ => throw new ArgumentException($"Tutar yazı rutini bilinmiyor: {routine}")
    };
}
