/*
 * Allows an authority value when unrestricted, when it converts to a blank string, or when it is
 * among the codes.
 */
namespace Allevik.Platform.Server;

internal static class CashAccountScope
{
    internal static bool Allows(bool unrestricted, IReadOnlyList<string> codes, object? authority)
        => unrestricted || string.IsNullOrEmpty(Convert.ToString(authority))
            || codes.Contains(Convert.ToString(authority));
}
