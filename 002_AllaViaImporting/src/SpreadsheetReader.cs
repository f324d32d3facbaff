/*
 * Reads a local spreadsheet file into sheets of rows and cells, and builds an empty import
 * template. Read first normalises and checks the path with LocalPath. It then loads the whole file
 * into memory and hashes it. For .xlsx files it checks the ZIP archive before NPOI opens it. Each
 * sheet goes through ReadSheet, and CSV text goes through ReadCsv; both end in Finish, which picks
 * the header row. One cell budget is passed by ref through every sheet, every merged-cell copy and
 * every threaded comment, so the 250,000 limit covers the whole workbook and not each sheet.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using ICSharpCode.SharpZipLib.Zip;

namespace AllaVia.Importing;

public static class SpreadsheetReader
{
    /// <summary>
    /// 25 MiB cap on the raw file, checked against the stream length before any bytes are copied.
    /// </summary>
    public const int MaximumBytes = 25 * 1024 * 1024;
    /// <summary>
    /// Row and column limits are compared against zero-based NPOI indexes elsewhere, so 10,000 rows
    /// means indexes 0 to 9,999.
    /// </summary>
    public const int MaximumRows = 10_000, MaximumColumns = 256, MaximumCells = 250_000;

    /// <summary>
    /// Registering the code-pages provider makes Encoding.GetEncoding(1252) available for the CSV
    /// fallback decoder.
    /// </summary>
    static SpreadsheetReader()
        => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static SpreadsheetSource Read(string path)
    {
        path = LocalPath(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".csv" or ".xlsx" or ".xls"))
            throw new ImportValidationException("Choose an .xlsx, .xls or .csv file.");
        // FileShare.Read lets other readers keep the file open while it is copied.
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length is < 1 or > MaximumBytes)
            throw new ImportValidationException("Choose a nonempty spreadsheet up to 25 MB.");
        using var buffer = new MemoryStream();
        input.CopyTo(buffer);
        // The hash covers the exact file bytes, uppercase hex SHA-256. GetBuffer is sliced to
        // Length because the underlying array can be larger than the data written.
        var hash = Convert.ToHexString(SHA256.HashData(buffer.GetBuffer().AsSpan(0, (int)buffer.Length)));
        buffer.Position = 0;
        IReadOnlyList<SpreadsheetSheet> sheets;
        if (extension == ".csv")
            sheets = [ReadCsv(buffer)];
        else
        {
            if (extension == ".xlsx")
            {
                // The first pass trusts the archive's own directory: the entry count and the
                // declared uncompressed sizes must stay within 10,000 entries and 100 MiB.
                using var zip = new ZipArchive(buffer, ZipArchiveMode.Read, leaveOpen: true);
                if (zip.Entries.Count > MaximumRows || zip.Entries.Sum(e => e.Length) > 100L * 1024 * 1024)
                    throw new ImportValidationException(
                        "This workbook expands beyond the supported size. Export the needed sheet as CSV.");
                if (zip.Entries.Any(e => e.FullName.Contains("vbaProject", StringComparison.OrdinalIgnoreCase)))
                    throw new ImportValidationException("Export the needed sheet without macros as .xlsx or CSV.");
                long expanded = 0;
                var chunk = new byte[65536];
                buffer.Position = 0;
                // The second pass inflates every entry and counts the bytes actually produced, so
                // sizes recorded wrongly in the archive can't get past the 100 MiB cap.
                // IsStreamOwner is false so the buffer stays usable for NPOI afterwards.
                using var entries = new ZipInputStream(buffer) { IsStreamOwner = false };
                var count = 0;
                try
                {
                    while (entries.GetNextEntry() is { } entry)
                    {
                        if (++count > MaximumRows || entry.Name.Contains("vbaProject", StringComparison.OrdinalIgnoreCase))
                            throw new ImportValidationException("Export the needed sheet without macros as .xlsx or CSV.");
                        int readCount;
                        while ((readCount = entries.Read(chunk, 0, chunk.Length)) != 0)
                        {
                            if ((expanded += readCount) > 100L * 1024 * 1024)
                                throw new ImportValidationException(
                                    "This workbook expands beyond the supported size. Export the needed sheet as CSV.");
                        }
                    }
                }
                catch (ZipException exception)
                {
                    // Any SharpZipLib failure during inflation, such as corrupt or encrypted
                    // entries, becomes a user-facing validation error that keeps the original as
                    // the inner exception.
                    throw new ImportValidationException(
                        "The workbook ZIP data is damaged or encrypted. Export a fresh .xlsx or CSV copy.", null, exception);
                }
            }
            buffer.Position = 0;
            using IWorkbook workbook = extension == ".xlsx" ? new XSSFWorkbook(buffer, false) : new HSSFWorkbook(buffer);
            if (workbook.NumberOfSheets > 100)
                throw new ImportValidationException("Choose a workbook with at most 100 sheets.");
            var read = new List<SpreadsheetSheet>();
            // A single budget is shared by all sheets, so a workbook with many medium sheets can
            // still exceed it.
            var budget = MaximumCells;
            for (var i = 0; i < workbook.NumberOfSheets; i++)
                read.Add(ReadSheet(workbook, workbook.GetSheetAt(i), ref budget));
            if (extension == ".xlsx")
            {
                // Threaded comments are read from a separate read-only copy of the bytes, so that
                // archive opens independently of the buffer NPOI consumed.
                using var copy = new MemoryStream(buffer.ToArray(), false);
                ReadThreadedComments(copy, read, ref budget);
            }
            sheets = read;
        }
        return new(path, Path.GetFileName(path), hash, sheets);
    }

    /// <summary>
    /// Returns the absolute form of a path only if it is on a local, non-linked location. Otherwise
    /// it throws an ImportValidationException with guidance for the user.
    /// </summary>
    public static string LocalPath(string path)
    {
        // Rejects relative paths and paths beginning with two backslashes or two forward slashes,
        // so UNC shares are refused before any file system call.
        if (!Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal))
            throw new ImportValidationException("Copy the file to a local drive, then choose that copy.");
        path = Path.GetFullPath(path);
        // Network-mapped drive letters are only detectable on Windows; on other systems this check
        // is skipped.
        if (OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network)
            throw new ImportValidationException("Copy the file to a local drive first.");
        // Walks from the file itself up to the root. For example, in C:\Data\Link\gages.xlsx, if
        // Link is a junction the loop throws when it reaches that directory. The loop ends when
        // GetDirectoryName returns null at the root.
        for (var candidate = path; !string.IsNullOrEmpty(candidate); candidate = Path.GetDirectoryName(candidate))
        {
            if ((File.Exists(candidate) || Directory.Exists(candidate))
                && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                throw new ImportValidationException(
                    "Choose a local file outside linked or cloud-placeholder folders.");
        }
        return path;
    }

    /// <summary>
    /// Converts one NPOI sheet into 1-based SheetRows. Blank rows are kept as empty cell lists, so
    /// each list index equals the sheet's zero-based row index. Later steps rely on that when
    /// copying merged cells and marking conditional formatting.
    /// </summary>
    private static SpreadsheetSheet ReadSheet(IWorkbook workbook, ISheet sheet, ref int budget)
    {
        // LastRowNum is zero-based, so a value of 10,000 means a 10,001st row exists.
        if (sheet.LastRowNum >= MaximumRows)
            throw new ImportValidationException(
                $"Sheet '{sheet.SheetName}' exceeds 10,000 rows. Split it into smaller files.");
        var rows = new List<SheetRow>();
        var formatter = new DataFormatter(CultureInfo.InvariantCulture);
        // The 1904 date-system flag decides how serial numbers map to calendar dates and is passed
        // into DateText for each date cell.
        var date1904 = workbook is XSSFWorkbook x ? x.IsDate1904() : ((HSSFWorkbook)workbook).IsDate1904();
        for (var r = 0; r <= sheet.LastRowNum; r++)
        {
            var row = sheet.GetRow(r);
            var cells = new List<SheetCell>();
            if (row is not null)
            {
                // LastCellNum is one past the last cell index, so more than 256 means a cell
                // beyond column index 255.
                if (row.LastCellNum > MaximumColumns)
                    throw new ImportValidationException("A sheet has more than 256 columns.");
                foreach (var cell in row.Cells)
                {
                    if (--budget < 0) throw new ImportValidationException("The workbook has more than 250,000 cells.");
                    // Formulas are not evaluated: their cached result type chooses the branch, so
                    // the text is whatever value was last saved with the file.
                    var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                    // Blank cells and any other type become an empty string. Non-date numbers are
                    // formatted with the cell's own number format under the invariant culture.
                    var text = type switch
                    {
                        CellType.Numeric => DateUtil.IsCellDateFormatted(cell)
                            ? DateText(cell.NumericCellValue, date1904)
                            : formatter.FormatRawCellContents(cell.NumericCellValue, cell.CellStyle.DataFormat,
                                cell.CellStyle.GetDataFormatString()),
                        CellType.String => cell.StringCellValue,
                        CellType.Boolean => cell.BooleanCellValue ? "TRUE" : "FALSE",
                        CellType.Error => $"#ERROR {cell.ErrorCellValue}",
                        _ => "",
                    };
                    var style = cell.CellStyle;
                    string? color = null;
                    if (HasPatternFill(workbook, style))
                    {
                        // XSSF colours can carry an alpha byte in front, so only the last three
                        // bytes are taken as RGB. For example, FF00B050 becomes #00B050. A colour
                        // that resolves to neither type is reported by its palette index.
                        var sharedColor = style.FillForegroundColorColor;
                        if (sharedColor is XSSFColor xc && xc.RGB is { Length: >= 3 } rgb)
                            color = "#" + Convert.ToHexString(rgb[^3..]);
                        else if (sharedColor is HSSFColor hc)
                            color = $"#{string.Concat(hc.GetTriplet().Select(n => n.ToString("X2", CultureInfo.InvariantCulture)))}";
                        else color = $"Indexed {style.FillForegroundColor}";
                    }
                    // The raw double is kept only for numeric results, and formula text only for
                    // formula cells. All strings pass through Bounded, so any oversized text
                    // aborts the import.
                    cells.Add(new(cell.ColumnIndex, Bounded(text), type == CellType.Numeric ? cell.NumericCellValue : null,
                        color, Bounded(cell.CellComment?.String?.String), Bounded(cell.Hyperlink?.Address),
                        cell.CellType == CellType.Formula ? Bounded(cell.CellFormula) : null));
                }
            }
            rows.Add(new(r + 1, cells));
        }
        if (sheet.NumMergedRegions > MaximumRows)
            throw new ImportValidationException("This sheet has too many merged regions.");
        for (var i = 0; i < sheet.NumMergedRegions; i++)
        {
            var region = sheet.GetMergedRegion(i);
            if (region.LastColumn >= MaximumColumns || region.LastRow >= MaximumRows)
                throw new ImportValidationException("A merged region exceeds the supported sheet size.");
            // The region's top-left cell is the value copied to every other position. A merged
            // region whose top-left cell is empty is skipped entirely.
            var source = rows.ElementAtOrDefault(region.FirstRow)?.Cells
                .FirstOrDefault(c => c.Column == region.FirstColumn);
            if (source is null) continue;
            for (var r = region.FirstRow; r <= region.LastRow; r++)
            for (var c = region.FirstColumn; c <= region.LastColumn; c++)
            {
                if (r == region.FirstRow && c == region.FirstColumn) continue;
                if (--budget < 0) throw new ImportValidationException("Merged cells exceed the supported sheet size.");
                while (rows.Count <= r) rows.Add(new(rows.Count + 1, []));
                var copied = source with { Column = c };
                rows[r] = rows[r] with
                {
                    Cells = rows[r].Cells.Where(cell => cell.Column != c).Append(copied)
                        .OrderBy(cell => cell.Column).ToArray(),
                };
            }
        }
        var formatting = sheet.SheetConditionalFormatting;
        if (formatting.NumConditionalFormattings > MaximumRows)
            throw new ImportValidationException("This sheet has too many conditional formatting rules.");
        // Collects every row index covered by any conditional-formatting range, clamped to the
        // rows actually read. For example, a range over rows 5 to 20 on a 10-row sheet marks rows
        // 5 to 9.
        var mismatch = new HashSet<int>();
        for (var i = 0; i < formatting.NumConditionalFormattings; i++)
            foreach (var range in formatting.GetConditionalFormattingAt(i).GetFormattingRanges())
                for (var row = Math.Max(0, range.FirstRow); row <= Math.Min(rows.Count - 1, range.LastRow); row++)
                    mismatch.Add(row);
        foreach (var row in mismatch)
            rows[row] = rows[row] with { ConditionalFormatting = true };
        return Finish(sheet.SheetName, date1904, rows);
    }

    /// <summary>
    /// HSSF styles count as filled when any fill pattern is set. XSSF styles are looked up through
    /// the workbook's fill table by fillId, and an explicit applyFill of false overrides whatever
    /// fill that index names.
    /// </summary>
    private static bool HasPatternFill(IWorkbook workbook, ICellStyle style)
    {
        if (style is not XSSFCellStyle xssfStyle)
            return style.FillPattern != 0;
        var xf = xssfStyle.GetCoreXf();
        if (xf.IsSetApplyFill() && !xf.applyFill) return false;
        var pattern = ((XSSFWorkbook)workbook).GetStylesSource().GetFillAt((int)xf.fillId)
            .GetCTFill().patternFill?.patternType;
        // A fill with no patternFill element, or with pattern none, counts as unfilled.
        return pattern is { } type && type != NPOI.OpenXmlFormats.Spreadsheet.ST_PatternType.none;
    }

    private static SpreadsheetSheet ReadCsv(Stream stream)
    {
        var text = ReadCsvText(stream);
        // Delimiter detection samples at most the first 50 non-empty physical lines. In each line
        // it counts candidate characters outside double quotes, capped at 256 per line. The
        // highest total wins, and ties keep list order: comma, then semicolon, then tab. For
        // example, the line a;"b,c";d scores 2 for semicolon and 0 for comma.
        var sample = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Take(50).ToArray();
        var delimiter = new[] { ",", ";", "\t" }.OrderByDescending(candidate => sample.Sum(line =>
        {
            var quoted = false;
            var count = 0;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                else if (!quoted && line[i] == candidate[0]) count++;
            }
            return Math.Min(count, MaximumColumns);
        })).First();
        using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(text))
        {
            HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false,
        };
        parser.SetDelimiters(delimiter);
        var rows = new List<SheetRow>();
        var values = 0;
        while (!parser.EndOfData)
        {
            // LineNumber is read before ReadFields, so each row records the line where its record
            // starts, even when a quoted field spans several lines.
            var number = (int)parser.LineNumber;
            var fields = parser.ReadFields()!;
            values += fields.Length;
            // The row check runs before the add, so the 10,001st record throws. The cell count is
            // the running total of fields over all records.
            if (rows.Count >= MaximumRows || fields.Length > MaximumColumns || values > MaximumCells)
                throw new ImportValidationException(
                    "The CSV exceeds 10,000 rows, 256 columns or 250,000 cells. Split it into smaller files.");
            rows.Add(new(number, fields.Select((value, col) => new SheetCell(col, Bounded(value), null, null, null, null, null)).ToArray()));
        }
        return Finish("CSV", false, rows);
    }

    /// <summary>
    /// Decodes strictly as UTF-8, honouring a byte-order mark. Only if that decoder rejects the
    /// bytes does it retry with strict code page 1252. leaveOpen is true on both readers so the
    /// buffer can be rewound for the second attempt.
    /// </summary>
    private static string ReadCsvText(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        buffer.Position = 0;
        try { using var reader = new StreamReader(buffer, new UTF8Encoding(false, true), true, -1, true); return reader.ReadToEnd(); }
        catch (DecoderFallbackException)
        {
            try
            {
                buffer.Position = 0;
                var strict = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                using var reader = new StreamReader(buffer, strict, false, -1, true);
                return reader.ReadToEnd();
            }
            catch (Exception exception) when (exception is DecoderFallbackException or ArgumentException)
            {
                throw new ImportValidationException(
                    "AllaVia can't read the letters in this CSV. In Excel choose File → Save As → CSV UTF-8, then try again.", null, exception);
            }
        }
    }

    /// <summary>
    /// Picks the header row from the first 50 rows as the one whose cells suggest the most distinct
    /// known fields. Ties go to the lower row number. For example, match counts 0, 3, 3 on rows 1
    /// to 3 choose row 2. If nothing matches, the first row is chosen and the found flag is false.
    /// </summary>
    private static SpreadsheetSheet Finish(string name, bool date1904, List<SheetRow> rows)
    {
        var detected = rows.Take(50)
            .Select(row => new
            {
                Number = row.Number,
                Matches = row.Cells
                    .Select(c => SpreadsheetFields.Suggest(c.Text))
                    .OfType<string>()
                    .Distinct()
                    .Count(),
            })
            .OrderByDescending(row => row.Matches)
            .ThenBy(row => row.Number)
            .FirstOrDefault();
        return new(name, date1904, rows, detected?.Number ?? 1, detected is { Matches: > 0 });
    }

    /// <summary>
    /// Null passes through unchanged; any text longer than 32,768 characters aborts the whole
    /// import.
    /// </summary>
    private static string? Bounded(string? text)
        => text?.Length > 32_768 ? throw new ImportValidationException("A cell contains more than 32,768 characters.") : text;

    /// <summary>
    /// Falls back to the round-trip text of the serial number when SpreadsheetNormalizer yields no
    /// date, so an unconvertible date cell still keeps its value.
    /// </summary>
    private static string DateText(double number, bool date1904)
    {
        var normalized = SpreadsheetNormalizer.Date(number.ToString("R", CultureInfo.InvariantCulture), number,
            date1904, "ask");
        return normalized.Value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            ?? number.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Threaded comments are read straight from the package XML. The path runs from workbook.xml to
    /// its relationship file, to each sheet part, to that sheet's .rels, to each threadedComment
    /// part. Sheets are matched by name, and internal parts that are missing are skipped silently.
    /// </summary>
    private static void ReadThreadedComments(Stream input, List<SpreadsheetSheet> sheets, ref int budget)
    {
        using var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        var workbook = ReadXml("xl/workbook.xml", zip);
        var relations = ReadXml("xl/_rels/workbook.xml.rels", zip);
        if (workbook is null || relations is null) return;
        foreach (var sheet in workbook.Descendants().Where(e => e.Name.LocalName == "sheet"))
        {
            var name = (string?)sheet.Attribute("name");
            var id = sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
            var target = relations.Root?.Elements().FirstOrDefault(e => (string?)e.Attribute("Id") == id);
            var path = (string?)target?.Attribute("Target");
            // Sheet relationships that point outside the package are skipped, while external
            // comment relationships below throw.
            if (path is null || (string?)target?.Attribute("TargetMode") == "External") continue;
            var sheetPath = Resolve("xl/workbook.xml", path);
            var split = sheetPath.LastIndexOf('/');
            var relationsPath = sheetPath[..(split + 1)] + "_rels/" + sheetPath[(split + 1)..] + ".rels";
            var sheetRelations = ReadXml(relationsPath, zip);
            if (sheetRelations is null) continue;
            var sheetIndex = sheets.FindIndex(s => s.Name == name);
            if (sheetIndex < 0) continue;
            var rows = sheets[sheetIndex].Rows.ToList();
            foreach (var reference in sheetRelations.Root!.Elements().Where(e => ((string?)e.Attribute("Type"))?
                .EndsWith("/threadedComment", StringComparison.OrdinalIgnoreCase) == true))
            {
                if ((string?)reference.Attribute("TargetMode") == "External")
                    throw new ImportValidationException("External comment relationships are not supported.");
                var comments = ReadXml(Resolve(sheetPath, (string?)reference.Attribute("Target") ?? ""), zip)?
                    .Descendants().Where(e => e.Name.LocalName == "threadedComment") ?? [];
                // All replies in a thread share one ref, so they are joined with newlines into one
                // comment. That text replaces any comment NPOI read for the cell. A cell is
                // created empty when the comment sits on a blank position.
                foreach (var group in comments.GroupBy(e => (string?)e.Attribute("ref")))
                {
                    if (group.Key is null) continue;
                    var address = new CellReference(group.Key);
                    var row = address.Row; var column = address.Col;
                    // Each commented cell costs one unit of the shared budget. NPOI's
                    // CellReference gives zero-based row and column, matching the row list
                    // indexes.
                    if (row is < 0 or >= MaximumRows || column is < 0 or >= MaximumColumns || --budget < 0)
                        throw new ImportValidationException("Comment cells exceed the supported sheet size.");
                    var text = Bounded(string.Join("\n", group.Select(e =>
                        string.Concat(e.Descendants().Where(n => n.Name.LocalName == "text").Select(n => n.Value)))));
                    while (rows.Count <= row) rows.Add(new(rows.Count + 1, []));
                    var source = rows[row].Cells.FirstOrDefault(cell => cell.Column == column) ?? new SheetCell((int)column, "", null, null, null, null, null);
                    rows[row] = rows[row] with { Cells = rows[row].Cells.Where(cell => cell.Column != column)
                        .Append(source with { Comment = text }).OrderBy(cell => cell.Column).ToArray() };
                }
            }
            sheets[sheetIndex] = sheets[sheetIndex] with { Rows = rows };
        }
    }

    /// <summary>
    /// Builds an .xlsx whose only content is a bold header row of field labels, in the order the
    /// Labels dictionary enumerates them. The first row is frozen. Widths are in 1/256-character
    /// units, so each column is 24 characters wide. leaveOpen lets the bytes be taken after Write.
    /// </summary>
    public static byte[] Template()
    {
        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("Gages");
        var row = sheet.CreateRow(0);
        var style = workbook.CreateCellStyle();
        var font = workbook.CreateFont();
        font.IsBold = true;
        style.SetFont(font);
        var column = 0;
        foreach (var label in SpreadsheetFields.Labels.Values)
        {
            var cell = row.CreateCell(column);
            cell.SetCellValue(label);
            cell.CellStyle = style;
            sheet.SetColumnWidth(column++, 24 * 256);
        }
        sheet.CreateFreezePane(0, 1);
        using var output = new MemoryStream();
        workbook.Write(output, true);
        return output.ToArray();
    }

    private static XDocument? ReadXml(string name, ZipArchive zip)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        // DTDs are prohibited, no resolver is set, and documents are capped at 100 million
        // characters, so the package XML cannot pull in outside entities or expand without bound.
        // A missing entry returns null instead of throwing.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 100 * 1024 * 1024,
        };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Resolves a relationship target against the part that owns it using URI rules. For example,
    /// xl/worksheets/sheet1.xml with ../threadedComments/tc1.xml gives xl/threadedComments/tc1.xml.
    /// Any target that changes scheme or host is rejected.
    /// </summary>
    internal static string Resolve(string part, string target)
    {
        var uri = new Uri(new Uri("https://workbook.invalid/" + part), target);
        if (uri.Host != "workbook.invalid" || uri.Scheme != "https")
            throw new ImportValidationException("The workbook contains an invalid comment relationship.");
        return Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
    }
}
