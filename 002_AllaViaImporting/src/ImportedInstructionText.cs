using System.Text;
using System.Text.RegularExpressions;
using RtfPipe;

namespace AllaVia.Importing;

/// <summary>
/// Converts an imported rich-text instruction into plain prose without losing words. Legacy RTF
/// paragraphs and formatting spans are joined consistently; input that cannot be converted
/// faithfully is rejected with an <see cref="InvalidDataException"/>.
/// </summary>
internal static class ImportedInstructionText
{
    internal static string Read(string source, out bool converted)
    {
        // Only text whose first non-blank characters are "{\rtf" is converted. Anything else is
        // returned unchanged.
        converted = source.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal);
        if (!converted) return source;
        if (source.Length > 250_000)
            throw new InvalidDataException("The rich-text instruction exceeds the supported conversion size.");
        // The lookahead keeps a listed word from matching a longer one, so "\pn" does not reject
        // "\pnseclvl".
        if (Regex.IsMatch(source,
            // These are destinations and tables whose content cannot be kept as plain prose.
            @"\\(?:pict|object|objdata|bin|field|footnote|annotation|shp|shppict|fromhtml|htmltag|header[flr]?|footer[flr]?|listtable|listoverridetable|listtext|pntext|pn|trowd|intbl|cell|row)(?=[^a-zA-Z]|$)",
            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
            throw new InvalidDataException("This rich-text instruction contains content that cannot be preserved as text.");
        // Only an explicit zero, as in "\v0", switches hidden or struck text off. A bare "\v" or
        // "\strike1" rejects the instruction, while "\viewkind4" does not match.
        foreach (Match match in Regex.Matches(source, @"\\(?:v|strike|striked)(?![a-zA-Z])(-?[0-9]+)?", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
            if (!int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int hiddenState) || hiddenState != 0)
                throw new InvalidDataException("Hidden or struck-out content requires review in its original format.");
        // Braces after a backslash are literal, so only unescaped ones count. Depth must stay
        // within 0 to 128 and end at 0.
        int depth = 0;
        foreach (int change in Groups(source))
        {
            depth += change;
            if (depth is < 0 or > 128) throw new InvalidDataException("The rich-text instruction has unsupported nesting.");
        }
        if (depth != 0) throw new InvalidDataException("The rich-text instruction is incomplete.");

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var document = new System.Xml.Linq.XDocument();
        // The writer is disposed before the document is read, so every written node is in place.
        using (var writer = document.CreateWriter()) Rtf.ToHtml(source, writer);
        StringBuilder text = new();
        if (document.Root == null) throw new InvalidDataException("The rich-text instruction has no readable content.");
        Append(document.Root, text);
        string result = text.ToString().Replace('\u00a0', ' ').Trim();
        if (result.Length == 0) throw new InvalidDataException("The rich-text instruction has no readable content.");
        return result;
    }

    private static IEnumerable<int> Groups(string source)
    {
        for (int index = 0; index < source.Length; index++)
        {
            if (source[index] == '\\') index++;
            else if (source[index] == '{') yield return 1;
            else if (source[index] == '}') yield return -1;
        }
    }

    private static void Append(System.Xml.Linq.XNode node, StringBuilder text)
    {
        if (node is System.Xml.Linq.XText raw)
        {
            text.Append(raw.Value);
        }
        else if (node is System.Xml.Linq.XElement element)
        {
            string name = element.Name.LocalName;
            // Any other element, including the root, rejects the whole instruction.
            bool supporting = name is "p" or "div" or "br" or "b" or "i" or "u" or "s" or "em" or "strong" or "strike" or "sup" or "sub" or "span";
            if (!supporting) throw new InvalidDataException("The rich-text instruction contains unsupported content.");
            if (name is "p" or "div") NewLine(text);
            // Superscript and subscript stay visible as markers, so H<sub>2</sub>O becomes
            // "H_(2)O".
            if (name == "sup") text.Append("^(");
            if (name == "sub") text.Append("_(");
            foreach (System.Xml.Linq.XNode child in element.Nodes()) Append(child, text);
            if (name is "sup" or "sub") text.Append(')');
            if (name is "p" or "div" or "br") NewLine(text);
        }
        if (text.Length > 250_000)
            throw new InvalidDataException("The converted instruction exceeds the supported text size.");
    }

    private static void NewLine(StringBuilder text)
    {
        // Skips a break at the start or after another break, so nested paragraphs add only one
        // newline.
        if (text.Length > 0 && text[^1] != '\n') text.Append('\n');
    }
}
