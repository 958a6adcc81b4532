/*
 * Loosely checks an email: trimmed length 5–254, no spaces or control characters, one non-leading
 * @, a later dot, no trailing dot.
 */
namespace NorreRo.Plugin.Shop;

internal static class ShopOrdersValidation
{
    public static bool ValidEmail(string? email)
    {
        var s = (email ?? "").Trim();
        if (s.Length < 5 || s.Length > 254 || s.Any(char.IsControl) || s.Contains(' '))
        {
            return false;
        }
        var at = s.IndexOf('@');
        return at > 0 && at == s.LastIndexOf('@') && s.IndexOf('.', at) > at + 1 && !s.EndsWith('.');
    }
}
