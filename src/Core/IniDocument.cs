/*
 * Splits INI bytes into lines, keeping each line's text apart from its exact ending and the file's
 * BOM and encoding, so untouched lines write back unchanged. Get and Set both walk every line,
 * tracking the current section header. Set rewrites each matching key in place and keeps its
 * indentation, spacing and trailing comment. If no key matches, it inserts one at the end of the
 * section, or appends a new section. With titleGlobal, a key matches in any section, but only with
 * the exact case.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace SecretOfTheStars.Companion.Core;

internal sealed class IniDocument
{
    private readonly Encoding encoding;
    private readonly byte[] prefix;
    private readonly List<Line> lines = new();
    /// <summary>
    /// Group 1 is the section name, trimmed by callers. A trailing ; or # comment is allowed.
    /// </summary>
    private static readonly Regex Section = new(@"^\s*\[([^\]]+)\]\s*(?:[;#].*)?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Spaces after "=" go with it unless they lead into a comment, so an empty value keeps its
    /// comment.
    /// </summary>
    private static readonly Regex Key = new(@"^(\s*)([^=;#]+?)(\s*=(?:(?!\s+[;#])\s*)?)(.*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 is the value up to the first ; or # that has whitespace before it, and group 2 is
    /// that comment. For example, "4 ; x" gives "4" and " ; x", while "a;b" stays whole.
    /// </summary>
    private static readonly Regex Value = new(@"^(.*?)(\s+[;#].*)?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Ending is "\r\n", "\r", "\n", or empty on a final line that has no terminator.
    /// </summary>
    private sealed record Line(string Text, string Ending);
    public IniDocument(byte[] bytes)
    {
        // Valid UTF-8 and Latin1, which maps every byte to one char and back, both write unedited
        // text back byte for byte; the BOM is kept in prefix and not decoded.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xff, 0xfe })) { prefix = new byte[] { 0xff, 0xfe }; encoding = new UnicodeEncoding(false, false, true); }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xfe, 0xff })) { prefix = new byte[] { 0xfe, 0xff }; encoding = new UnicodeEncoding(true, false, true); }
        else { prefix = bytes.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }) ? new byte[] { 0xef, 0xbb, 0xbf } : Array.Empty<byte>(); encoding = new UTF8Encoding(false, true); }
        // UTF-16 and UTF-8 decoding throw on invalid data rather than substituting characters; a
        // file that is not valid UTF-8 is read as Latin1.
        string text;
        try { text = encoding.GetString(bytes, prefix.Length, bytes.Length - prefix.Length); }
        catch (DecoderFallbackException) when (encoding is UTF8Encoding) { encoding = Encoding.Latin1; text = encoding.GetString(bytes, prefix.Length, bytes.Length - prefix.Length); }
        // An empty text yields no lines, and text that ends in a newline adds no empty last line.
        // For example, "a\r\nb" gives ("a","\r\n") and ("b","").
        for (int i = 0; i < text.Length;)
        {
            int start = i; while (i < text.Length && text[i] != '\r' && text[i] != '\n') i++;
            int end = i; if (end < text.Length) { if (text[end++] == '\r' && end < text.Length && text[end] == '\n') end++; }
            lines.Add(new Line(text[start..i], text[i..end]));
            i = end;
        }
    }
    /// <summary>
    /// Keys before any header belong to section "". The scan doesn't stop, so the last duplicate
    /// wins, and null means no match.
    /// </summary>
    public string? Get(string section, string key, bool titleGlobal = false)
    {
        string current = ""; string? result = null;
        foreach (Line line in lines)
        {
            var s = Section.Match(line.Text);
            if (s.Success) { current = s.Groups[1].Value.Trim(); continue; }
            var k = Key.Match(line.Text);
            if (k.Success && (titleGlobal || current.Equals(section, StringComparison.OrdinalIgnoreCase)) && k.Groups[2].Value.Trim().Equals(key, titleGlobal ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                result = Value.Match(k.Groups[4].Value).Groups[1].Value.Trim();
        }
        return result;
    }
    public void Set(string section, string key, string value, bool titleGlobal = false)
    {
        // An empty section means top-level keys, so they go before the first header. For a named
        // section, each matching header sets the end of file, and the next header pulls the point
        // back to itself. For example, in "[A] x=1 [B]", a new A key lands before [B]. A value of
        // -1 means the section was never seen.
        bool replaced = false; bool inSection = section.Length == 0; int insertIndex = inSection ? lines.Count : -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var s = Section.Match(lines[i].Text);
            if (s.Success)
            {
                if (inSection) insertIndex = i;
                inSection = s.Groups[1].Value.Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                if (inSection) insertIndex = lines.Count;
                continue;
            }
            var k = Key.Match(lines[i].Text);
            if (k.Success && (titleGlobal || inSection) && k.Groups[2].Value.Trim().Equals(key, titleGlobal ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
            {
                var oldValue = k.Groups[4].Value; var valueMatch = Value.Match(oldValue); var oldRaw = valueMatch.Groups[1].Value;
                // Whitespace around the old value survives, so "s = 4  " becomes "s = 5  ".
                string leading = oldRaw[..(oldRaw.Length - oldRaw.TrimStart().Length)], trailing = oldRaw[oldRaw.TrimEnd().Length..];
                lines[i] = lines[i] with { Text = k.Groups[1].Value + k.Groups[2].Value + k.Groups[3].Value + leading + value + trailing + valueMatch.Groups[2].Value };
                replaced = true;
            }
        }
        if (replaced) return;
        // New lines reuse the file's first line ending, or CRLF if it has none.
        string nl = lines.Select(l => l.Ending).FirstOrDefault(e => e.Length > 0) ?? "\r\n";
        if (insertIndex >= 0)
        {
            // This stops the new key from joining an unterminated last line.
            if (insertIndex == lines.Count && lines.Count > 0 && lines[^1].Ending.Length == 0) lines[^1] = lines[^1] with { Ending = nl };
            lines.Insert(insertIndex, new Line($"{key}={value}", nl));
        }
        else
        {
            if (lines.Count > 0 && lines[^1].Ending.Length == 0) lines[^1] = lines[^1] with { Ending = nl };
            lines.Add(new Line($"[{section}]", nl)); lines.Add(new Line($"{key}={value}", nl));
        }
    }
    /// <summary>
    /// The BOM is written first, and the text is then re-encoded with the same encoding.
    /// </summary>
    public byte[] ToBytes() => prefix.Concat(encoding.GetBytes(string.Concat(lines.Select(l => l.Text + l.Ending)))).ToArray();
}
