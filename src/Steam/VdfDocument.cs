using System.Text;

namespace L4D2AntiCheat.Client.Steam;

/// <summary>
/// Reads Steam's text key-value files (libraryfolders.vdf, loginusers.vdf): quoted keys followed
/// by a quoted value or a braced block. Keys ignore case, as Steam's do.
/// </summary>
internal static class VdfDocument
{
    public static Dictionary<string, object> Parse(string text)
    {
        var position = 0;
        return ReadBlock(text, ref position);
    }

    public static Dictionary<string, object>? Block(this Dictionary<string, object> node, string key)
        => node.TryGetValue(key, out var value) ? value as Dictionary<string, object> : null;

    public static string? Value(this Dictionary<string, object> node, string key)
        => node.TryGetValue(key, out var value) ? value as string : null;

    private static Dictionary<string, object> ReadBlock(string text, ref int position)
    {
        var block = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (ReadToken(text, ref position) is { } key && key != "}")
        {
            var value = ReadToken(text, ref position);
            if (value is null) break;
            block[key] = value == "{" ? ReadBlock(text, ref position) : value;
        }

        return block;
    }

    /// <summary>
    /// Returns a quoted string without its quotes, "{" or "}", or null at the end of the text.
    /// </summary>
    private static string? ReadToken(string text, ref int position)
    {
        // Anything outside quotes and braces, white space included, separates tokens.
        while (position < text.Length && text[position] is not ('"' or '{' or '}')) position++;
        if (position >= text.Length) return null;
        if (text[position] != '"') return text[position++].ToString();

        var token = new StringBuilder();
        for (position++; position < text.Length && text[position] != '"'; position++)
        {
            if (text[position] == '\\' && position + 1 < text.Length) position++;
            token.Append(text[position]);
        }

        position++;
        return token.ToString();
    }
}
