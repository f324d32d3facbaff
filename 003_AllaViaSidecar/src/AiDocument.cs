using System.Text.RegularExpressions;
using System.Text.Json;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;

namespace AllaVia.Sidecar;

internal static class AiDocument
{
    internal const int MaximumBytes = 12 * 1024 * 1024;
    internal static readonly IReadOnlyDictionary<string, string> Fields = new Dictionary<string, string>
    {
        ["certificateNumber"] = @"certificate\s*(?:number\b|no\.|no\b|reference\b|#)|cert(?:ificate)?\s+id\b",
        ["certificateIssuer"] = @"(?:certificate )?issued by\b|calibration laboratory\b|laboratory name\b",
        ["accountReference"] = @"account\s*(?:number\b|no\.|no\b|reference\b|#)",
        ["jobReference"] = @"job\s*(?:number\b|no\.|no\b|reference\b|#)|work order\b",
        ["purchaseOrder"] = @"purchase order\b|po\s*(?:number\b|no\.|no\b|#)",
        ["customerReference"] = @"customer\s*(?:number\b|no\.|no\b|reference\b|#)"
    };

    /// <summary>
    /// A label counts only at the start or after whitespace, so "xpo #" does not match "po #".
    /// </summary>
    internal static string LabelPattern(string label)
        => @"(?<!\S)(?:" + label + ")";

    static readonly IReadOnlyDictionary<string, string> Failures = new Dictionary<string, string>
    {
        ["size"] = "Choose a PDF no larger than 12 MB.",
        ["pages"] = "Use an unlocked PDF with 1–15 pages.",
        ["images"] = "This PDF includes images that local text assistance cannot read. Enter the details manually.",
        ["empty"] = "This PDF contains a page without readable text. Enter its details manually.",
        ["layout"] = "The text in this PDF needs manual review.",
        ["text-limit"] = "This PDF has too much text for local certificate assistance. Enter the details manually.",
        ["unreadable"] = "This PDF could not be read completely. Use a text PDF or enter the details manually."
    };

    // After the first label, a match counts only when it is marked as a label
    // (ending in '#' or '.', or followed by ':' or '=') and some text stands
    // between it and the label accepted before it.
    static (string Field, Match Match)[] Labels(string text) => Fields.SelectMany(pair =>
        Regex.Matches(text, LabelPattern(pair.Value), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Cast<Match>().Select(match => (pair.Key, match)))
        .OrderBy(item => item.match.Index)
        .Aggregate(new List<(string Field, Match Match)>(), (matches, item) =>
        {
            // The first match in index order is always accepted, even without ':', '=', '#' or
            // '.'.
            if (matches.Count == 0)
                matches.Add(item);
            else
            {
                var previous = matches[^1].Match;
                if (item.match.Index >= previous.Index + previous.Length
                    && (item.match.Value.EndsWith('#') || item.match.Value.EndsWith('.') ||
                        text[(item.match.Index + item.match.Length)..].TrimStart().StartsWith(':') ||
                        text[(item.match.Index + item.match.Length)..].TrimStart().StartsWith('=')) &&
                    text[(previous.Index + previous.Length)..item.match.Index].Trim().Trim(':', '=').Trim().Length != 0)
                    matches.Add(item);
            }

            return matches;
        }).ToArray();

    internal static AiDocumentText Extract(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > MaximumBytes)
            throw new InvalidDataException(Failures["size"]);
        using var document = PdfDocument.Open(bytes, new ParsingOptions { UseLenientParsing = false });
        if (document.IsEncrypted || document.NumberOfPages is < 1 or > 15)
            throw new InvalidDataException("Use an unlocked PDF with 1–15 pages.");

        var result = new List<AiSourceLine>();
        var characters = 0;
        foreach (var page in document.GetPages())
        {
            // One image on any page fails the whole document.
            if (page.GetImages().Any())
                throw new InvalidDataException(Failures["images"]);
            var words = page.GetWords().ToArray();
            // Words without letters are rejected because Letters[0] is read below.
            if (words.Length == 0 || words.Any(w => w.Letters.Count == 0))
                throw new InvalidDataException(Failures["empty"]);
            var lines = new List<List<Word>>();
            // PDF y grows upward, so descending baseline puts the top line first.
            foreach (var word in words.OrderByDescending(w => w.Letters[0].StartBaseLine.Y).ThenBy(w => w.BoundingBox.Left))
            {
                // Non-finite positions, or a start and end baseline more than 0.5 apart, mean the
                // word is not horizontal text.
                if (word.Letters.Any(l => !double.IsFinite(l.StartBaseLine.X) || !double.IsFinite(l.StartBaseLine.Y) || Math.Abs(l.StartBaseLine.Y - l.EndBaseLine.Y) > .5))
                    throw new InvalidDataException(Failures["layout"]);
                var current = lines.LastOrDefault();
                // Words join the line whose first word's baseline is within 1 unit. Baselines
                // 700.0 and 699.4 share a line, while 700.0 and 698.8 do not.
                if (current is null || Math.Abs(current[0].Letters[0].StartBaseLine.Y - word.Letters[0].StartBaseLine.Y) > 1)
                {
                    current = new();
                    lines.Add(current);
                }
                current.Add(word);
            }

            // Line numbers restart at 1 on each page, so a page and line pair identifies a
            // segment.
            var lineNumber = 0;
            void Flush(List<Word> segment)
            {
                if (segment.Count == 0) return;
                var text = string.Join(' ', segment.Select(w => w.Text));
                characters += text.Length;
                // The 18,000 limit counts characters across all pages. The 1,500 limit applies to
                // one segment.
                if (characters > 18_000 || text.Length > 1_500)
                    throw new InvalidDataException(Failures["text-limit"]);
                result.Add(new AiSourceLine(page.Number, ++lineNumber, segment[0].BoundingBox.Left, segment[0].Letters[0].StartBaseLine.Y, text));
                segment.Clear();
            }

            foreach (var words2 in lines)
            {
                var segment = new List<Word>();
                foreach (var word in words2.OrderBy(w => w.BoundingBox.Left))
                {
                    // A horizontal gap over 42 units starts a new source line. With a right edge
                    // of 100 and a next left of 143, the gap is 43 and the line splits.
                    if (segment.Count > 0 && word.BoundingBox.Left - segment[^1].BoundingBox.Right > 42)
                        Flush(segment);
                    segment.Add(word);
                }
                Flush(segment);
            }
        }
        // The SHA-256 hex string identifies the exact bytes that were read.
        return new AiDocumentText(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), result.ToArray());
    }

    internal static async Task<int> WorkerAsync()
    {
        int exit = 0;
        AiPdfReply reply;
        try
        {
            using var input = Console.OpenStandardInput();
            using var data = new MemoryStream();
            var buffer = new byte[8192];
            while (await input.ReadAsync(buffer) is var count and > 0)
            {
                // The size cap is enforced while reading, before the buffer grows past it.
                if (data.Length + count > MaximumBytes) throw new InvalidDataException(Failures["size"]);
                data.Write(buffer, 0, count);
            }
            reply = new AiPdfReply(Extract(data.ToArray()), null, Environment.ProcessId);
        }
        catch (Exception error)
        {
            // Only messages that equal a Failures value map back to a key, so any other
            // InvalidDataException text reaches the parent as "unreadable".
            string? reason = error is InvalidDataException ? Failures.FirstOrDefault(p => p.Value == error.Message).Key : null;
            if (error.GetType().Name == "PdfDocumentEncryptedException") reason = "pages";
            reply = new AiPdfReply(null, reason ?? "unreadable", Environment.ProcessId);
            exit = 2;
        }
        await Console.Out.WriteAsync(JsonSerializer.Serialize(reply, Protocol.JsonOptions));
        return exit;
    }

    internal static async Task<AiDocumentText> ExtractIsolatedAsync(byte[] bytes, CancellationToken token, Action<int>? observeChild = null)
    {
        using var child = AiChildProcess.Start(
            Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "AllaVia.Sidecar.exe" : "AllaVia.Sidecar"),
            ["--ai-extract"]);
        observeChild?.Invoke(child.Id);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        // Both pipes are read before any input is written, so a child filling stdout or stderr
        // cannot stall while the parent is still writing the PDF.
        var output = ReadAsync(child.Output, true);
        var error = ReadAsync(child.Error, false);
        try
        {
            try
            {
                await child.Input.BaseStream.WriteAsync(bytes, deadline.Token);
                await child.Input.BaseStream.FlushAsync(deadline.Token);
                // Closing stdin ends the child's read loop.
                child.Input.Close();
                await child.WaitAsync(deadline.Token);
                await error;
                var reply = JsonSerializer.Deserialize<AiPdfReply>(await output, Protocol.JsonOptions);
                if (reply?.Failure is { } failure && Failures.TryGetValue(failure, out var reason)) throw new InvalidDataException(reason);
                // The failure key is checked first, so a mapped reason wins over the nonzero exit
                // code. The process id ties the reply to this child rather than to any other
                // writer.
                if (child.ExitCode != 0 || reply?.Document is null || reply.ProcessId != child.Id) throw new InvalidDataException(Failures["unreadable"]);
                return reply.Document;
            }
            catch (OperationCanceledException canceled) when (!token.IsCancellationRequested)
            {
                throw new InvalidDataException("Reading this PDF took too long. Enter its details manually.", canceled);
            }
            catch (JsonException invalid)
            {
                throw new InvalidDataException(Failures["unreadable"], invalid);
            }
        }
        finally
        {
            // Cancelling first ends both reader loops, so the WhenAll below cannot wait on a pipe
            // that stays open.
            deadline.Cancel();
            child.Stop();
            try
            {
                await Task.WhenAll(output, error);
            }
            catch (Exception cleanup) when (cleanup is OperationCanceledException or IOException or ObjectDisposedException or InvalidDataException) { }
        }

        async Task<string> ReadAsync(StreamReader reader, bool retain)
        {
            var buffer = new char[4096]; var text = new System.Text.StringBuilder();
            int count;
            while ((count = await reader.ReadAsync(buffer, deadline.Token)) > 0)
            {
                if (retain)
                {
                    // Only stdout is kept, capped at 200,000 characters. Stderr is drained and
                    // discarded.
                    if (text.Length + count > 200_000) throw new InvalidDataException("The PDF extraction was too large.");
                    text.Append(buffer, 0, count);
                }
            }
            return text.ToString();
        }
    }

    internal static AiFieldSuggestion[] Validate(string answer, AiDocumentText source)
    {
        // GetProperty, GetString, GetInt32 and SingleOrDefault throw on missing keys, wrong kinds
        // or duplicate page and line pairs; those become one user-facing failure.
        try
        {
            return ValidateFields(answer, source);
        }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("Local AI did not return usable certificate details. No values were applied.", error);
        }
    }

    static AiFieldSuggestion[] ValidateFields(string answer, AiDocumentText source)
    {
        using var document = LocalAiModel.ParseAnswer(answer);
        if (!document.RootElement.TryGetProperty("suggestions", out var rows)
            || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() > Fields.Count)
            throw new InvalidDataException("Local AI did not return usable certificate details.");

        var suggestions = new List<AiFieldSuggestion>();
        foreach (var row in rows.EnumerateArray())
        {
            var field = row.GetProperty("field").GetString()!;
            var value = row.GetProperty("value").GetString()!;
            // Unknown fields and blank, control-bearing or over-200-character values are skipped
            // rather than failing the answer.
            if (!Fields.ContainsKey(field) || string.IsNullOrWhiteSpace(value) || value.Length > 200 || value.Any(char.IsControl)) continue;
            var line = source.Lines.SingleOrDefault(l => l.Page == row.GetProperty("page").GetInt32()
                && l.Line == row.GetProperty("line").GetInt32());
            // The quote must equal the whole extracted line ordinally, not just contain the value.
            if (line is null || row.GetProperty("quote").GetString() != line.Text)
                continue;
            var matches = Labels(line.Text);
            var labels = matches.Where(item => item.Field == field).ToArray();
            // The label must occur once on this line, and every line carrying
            // this label must read the same, or the value is ambiguous.
            if (labels.Length != 1 || source.Lines.Where(l => Labels(l.Text).Any(item => item.Field == field))
                    .Select(l => l.Text).Distinct(StringComparer.Ordinal).Count() != 1)
                continue;
            var labelMatch = labels[0].Match;
            var nextLabel = matches.Where(item => item.Match.Index > labelMatch.Index).Take(1).ToArray();
            var end = nextLabel.Length == 0 ? line.Text.Length : nextLabel[0].Match.Index;
            // The value runs from the label to the next accepted label on the line. For example,
            // "Certificate No. : GK-1 Job No. 7" yields "GK-1" for certificateNumber.
            var proven = line.Text[(labelMatch.Index + labelMatch.Length)..end].Trim().TrimStart(':', '=').Trim();
            if (!StringComparer.Ordinal.Equals(proven, value)) continue;
            suggestions.Add(new AiFieldSuggestion(field, value, line));
        }
        // A field proposed on several rows is not specific enough to apply.
        return suggestions.GroupBy(s => s.Field).Where(g => g.Count() == 1).Select(g => g.Single()).ToArray();
    }
}
