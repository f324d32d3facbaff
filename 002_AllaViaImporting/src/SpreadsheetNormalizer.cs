/*
 * Validates a saved column-mapping profile and per-row corrections against one sheet of an
 * uploaded workbook, then turns each data row into a preview row. Each preview row carries
 * standardized values, flags, a change log and, when allowed, a gage record input. Preview checks
 * the profile and choices and runs Normalize on every row below the header. It then flags IDs
 * repeated across non-skipped rows or already present in existingIds, and drops those rows'
 * records. Normalize reads cell text through the bindings, applies corrections and fill-color
 * meanings, then validates fields in order using the static Interval, Date and Status parsers,
 * with its local helpers sharing the values, flags, changes and notes collections.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AllaVia.Store;

namespace AllaVia.Importing;

public static class SpreadsheetNormalizer
{
    /// <summary>
    /// Throws ImportValidationException before any row is read if the sheet, profile or choices are
    /// unusable; today anchors the future-date check and EffectiveOn, while at only stamps the
    /// preview.
    /// </summary>
    public static SpreadsheetPreview Preview(SpreadsheetSource source,
        SpreadsheetProfile profile, IReadOnlyList<SpreadsheetRowChoice> choices,
        IReadOnlyList<string> existingIds, DateOnly today, DateTimeOffset at)
    {
        // The sheet name must match exactly, and SingleOrDefault also throws if two sheets share
        // the name.
        var sheet = source.Sheets.SingleOrDefault(s => s.Name == profile.Sheet)
            ?? throw new ImportValidationException("Choose a sheet.");
        var columns = SpreadsheetFields.Columns(sheet, profile.HeaderStart, profile.HeaderEnd);
        // Only version 1 profiles pass; DateOrder "ask" is allowed and makes Date report ambiguous
        // day/month values per row instead of guessing.
        if (profile.Version != 1 || !profile.HeaderConfirmed
            || profile.DateOrder is not ("ask" or "mdy" or "dmy")
            || profile.BareIntervalUnit is not (null or "days" or "weeks" or "months" or "years")
            || profile.DefaultStatus is not (null or "Active" or "Out of Service" or "Retired"
                or "Lost" or "Needs Review")
            || profile.OwnerKind is not ("person" or "organization"))
            throw new ImportValidationException(
                "Confirm the header rows and choose supported date and interval settings.");
        // Every header column needs exactly one confirmed binding to a known field, append or
        // ignore, and no binding may name a column outside the header. A real field mapped from
        // two columns is rejected, because Normalize stores one value per field and the second
        // would overwrite the first; append and ignore may repeat.
        if (profile.Bindings.Any(b => !b.Confirmed
                || !columns.Any(c => c.Column == b.Column)
                || !SpreadsheetFields.Labels.ContainsKey(b.Field)
                    && b.Field is not ("append" or "ignore"))
            || profile.Bindings.Select(b => b.Column).Distinct().Count() != profile.Bindings.Count
            || profile.Bindings.Count != columns.Length
            || profile.Bindings.Where(b => b.Field is not ("append" or "ignore"))
                .GroupBy(b => b.Field).Any(g => g.Count() > 1))
            throw new ImportValidationException(
                "Confirm a destination, Append to notes, or Ignore for every column. Map each field once.");
        // An empty saved header list skips this check; otherwise the headers must match exactly
        // and in the same order.
        if (profile.Headers.Count > 0 && !profile.Headers.SequenceEqual(
            columns.Select(c => c.Header)))
            throw new ImportValidationException(
                "The headers differ from the saved profile. Review the column choices again.");
        // DataEnd is optional, but when set it must come after HeaderEnd and not beyond the last
        // row number; for example, HeaderEnd 2 with DataEnd 2 is rejected.
        if (profile.DataEnd is { } end && (end <= profile.HeaderEnd
            || end > sheet.Rows.Last().Number))
            throw new ImportValidationException("The last data row must follow the headers and be inside the sheet.");
        // Allows at most one choice per row, only for rows below the header, with a known action
        // and corrected values keyed by known field names; append and ignore are not valid keys
        // here.
        if (choices.GroupBy(c => c.Row).Any(g => g.Count() > 1) || choices.Any(c =>
            c.Action is not ("import" or "skip" or "review") || !sheet.Rows.Any(r =>
                r.Number == c.Row && r.Number > profile.HeaderEnd) || (c.Values?.Keys.Any(k =>
                    !SpreadsheetFields.Labels.ContainsKey(k)) ?? false)))
            throw new ImportValidationException("A row correction is invalid.");
        // Rows at or above HeaderEnd never become preview rows.
        var rows = sheet.Rows.Where(r => r.Number > profile.HeaderEnd)
            .Select(row => Normalize(row, columns, profile,
                choices.SingleOrDefault(c => c.Row == row.Number), sheet.Date1904, today))
            .ToArray();
        // IDs are grouped case-insensitively among rows that are not skipped and have a non-blank
        // ID, so "G-1" and "g-1" on two import rows are both flagged.
        var selectedIds = rows.Where(r => r.Action != "skip"
            && !string.IsNullOrWhiteSpace(r.Values.GetValueOrDefault("HumanGageId")))
            .GroupBy(r => r.Values["HumanGageId"], StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var knownIds = existingIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            var id = row.Values.GetValueOrDefault("HumanGageId", "");
            // When an ID is both repeated and already stored, the existing-ID message is the one
            // used.
            if (row.Action != "skip" && (selectedIds.Contains(id) || knownIds.Contains(id)))
            {
                // The row keeps its values in the preview, but clearing Record leaves it nothing
                // to import.
                rows[i] = row with { Flags = row.Flags.Concat([
                    new SpreadsheetFlag("HumanGageId",
                        knownIds.Contains(id) ? "This ID already exists in the database."
                            : "This ID appears more than once in the selected rows.")]).ToArray() };
                rows[i] = rows[i] with { Record = null };
            }
        }
        return new SpreadsheetPreview(source.Filename, source.Sha256, sheet.Name, at,
            profile, rows);
    }

    /// <summary>
    /// Skipped rows that are blank or past DataEnd return early with no flags and no record. Every
    /// other row, including a content row the user chose to skip, goes through full validation.
    /// </summary>
    private static SpreadsheetPreviewRow Normalize(SheetRow row,
        SpreadsheetColumn[] columns, SpreadsheetProfile profile,
        SpreadsheetRowChoice? choice, bool date1904, DateOnly today)
    {
        // Keys combine the 1-based column number with the header, e.g. index 2 headed Model gives
        // "3: Model", so repeated header texts stay distinct.
        var raw = columns.ToDictionary(
            c => $"{c.Column + 1}: {c.Header}",
            c => row.Cells.FirstOrDefault(cell => cell.Column == c.Column)?.Text ?? "");
        var values = new Dictionary<string, string>();
        var flags = new List<SpreadsheetFlag>();
        var changes = new List<SpreadsheetChange>();
        var notes = new List<string>();
        // Links from every cell, mapped or not, are collected once each and later become
        // certificate-reference notes.
        var references = row.Cells.Select(c => c.Hyperlink)
            .Where(l => !string.IsNullOrWhiteSpace(l)).Cast<string>().Distinct().ToArray();
        // An explicit choice wins. Otherwise a row imports only if some cell has text, a comment
        // or a link, and it lies within DataEnd when that is set.
        var action = choice?.Action ?? (row.Cells.Any(c => !string.IsNullOrWhiteSpace(c.Text)
            || c.Comment != null || c.Hyperlink != null)
            && (profile.DataEnd is not { } end || row.Number <= end) ? "import" : "skip");
        // A corrected Status suppresses this flag, since the corrected value is what gets
        // imported.
        if (row.ConditionalFormatting && (choice?.Values?.ContainsKey("Status") != true))
            flags.Add(new SpreadsheetFlag("Status",
                "This row uses calculated cell colors. Check its status in the source and confirm the Status value here; color formulas are not evaluated."));
        foreach (var binding in profile.Bindings)
        {
            var cell = row.Cells.FirstOrDefault(c => c.Column == binding.Column);
            var text = cell?.Text ?? "";
            // An append column with empty text adds nothing; non-empty text becomes a "Header:
            // text" note.
            if (binding.Field == "append" && text.Length > 0)
                notes.Add(columns.Single(c => c.Column == binding.Column).Header + ": " + text);
            else if (binding.Field != "ignore")
            {
                // The trimmed text is stored, while the untrimmed original is kept in the change
                // log.
                values[binding.Field] = text.Trim();
                if (text != text.Trim())
                    changes.Add(new SpreadsheetChange(binding.Field, text, text.Trim(),
                        "Removed outer whitespace"));
                // The cached result is still used as the value; this flag stays unless a
                // correction for the field clears it.
                if (cell?.Formula != null && binding.Field != "append")
                    flags.Add(new SpreadsheetFlag(binding.Field,
                        "Formula result is cached. Confirm it by entering the value; formulas are never calculated during import."));
            }
            // Comments are kept for every bound column, including ignored and appended ones.
            if (cell?.Comment is { Length: > 0 } comment)
                notes.Add($"Cell {binding.Column + 1}, row {row.Number}: {comment}");
        }
        // A correction replaces the bound value and clears all flags already raised for that
        // field, such as the formula flag. The validation steps below can still raise new ones.
        foreach (var (key, value) in choice?.Values ?? new Dictionary<string, string>())
        {
            changes.Add(new SpreadsheetChange(key,
                values.GetValueOrDefault(key, ""), value.Trim(), "User correction"));
            values[key] = value.Trim();
            flags.RemoveAll(f => f.Field == key);
        }
        // Each distinct fill is judged once: an unmapped or blank meaning flags Status, overdue
        // only adds a note, and any other meaning acts as a status.
        foreach (var fill in row.Cells.Select(c => c.Fill).Where(f => f != null).Distinct()!)
        {
            if (!profile.Colors.TryGetValue(fill!, out var meaning) || string.IsNullOrWhiteSpace(meaning))
                flags.Add(new SpreadsheetFlag("Status", $"Choose a meaning or Ignore for fill color {fill}."));
            else if (meaning == "ignore") continue;
            else if (meaning == "overdue")
                notes.Add("Source color " + fill + ": overdue");
            else
            {
                var current = values.GetValueOrDefault("Status", "");
                // Both sides go through Status before comparing, so synonyms that map to the same
                // status do not conflict.
                if (current.Length > 0 && Status(current) != Status(meaning))
                    flags.Add(new SpreadsheetFlag("Status",
                        $"Color {fill} means {meaning}, but the status cell says {current}. Resolve the conflict or ignore this color."));
                else if (current.Length == 0)
                {
                    // A blank status takes the color's meaning, which the status step below then
                    // standardizes.
                    values["Status"] = meaning;
                    changes.Add(new SpreadsheetChange("Status", "Fill " + fill, meaning,
                        "Confirmed color meaning"));
                }
            }
        }
        if (action == "skip")
        {
            // A skipped row that has content falls through to the checks below and still gets
            // flags and a record.
            if (row.Cells.All(c => string.IsNullOrWhiteSpace(c.Text) && c.Comment == null
                && c.Hyperlink == null) || profile.DataEnd is { } lastRow && row.Number > lastRow)
                return new SpreadsheetPreviewRow(row.Number, raw, values, [], changes,
                    action, null, references);
        }
        // The checks run in this order because later steps read values that earlier ones
        // standardized, such as the interval and last date used for the due date.
        var id = Text("HumanGageId");
        if (id.Length > 80 || id.Length == 0)
            Flag("HumanGageId", "Enter a gage ID of 1–80 characters.");
        if (Text("Description").Length > 500 || Text("Description").Length == 0)
            Flag("Description", "Enter a description of 1–500 characters.");
        // A failed interval flags the field without stopping the row; a valid one is rewritten as
        // "amount unit", e.g. "Quarterly" becomes "3 months".
        var interval = Interval(Text("CalibrationInterval"), profile.BareIntervalUnit);
        if (interval.Value is null)
            Flag("CalibrationInterval", interval.Error!);
        else Standardize("CalibrationInterval", $"{interval.Value} {interval.Unit}",
            "Standardized interval");
        var last = DateValue("LastCalibrationDate");
        var due = DateValue("NextDueDate");
        // Captured before the calculation below can fill NextDueDate, so the schedule later
        // receives only a due date that came from the sheet or a correction.
        var dueWasSourceEntered = Text("NextDueDate").Length != 0;
        if (last is { } calibratedOn && calibratedOn > today)
            Flag("LastCalibrationDate", "Last calibration is in the future.");
        // Either date alone satisfies this check.
        if (last is null && due is null)
            Flag("LastCalibrationDate", "Enter a last calibration date or next due date.");
        // With both a last date and an interval, a blank due date is filled from the calculation
        // for the preview. A differing source date is kept and flagged, not overwritten.
        if (last is { } from && interval.Value is { } amount)
        {
            try
            {
                var calculated = ScheduleDates.AddInterval(from, amount, interval.Unit!);
                if (Text("NextDueDate").Length == 0)
                {
                    due = calculated;
                    Standardize("NextDueDate", calculated.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        "Calculated from last calibration + interval");
                }
                else if (due is { } sourceDue && sourceDue != calculated)
                    Flag("NextDueDate", $"Source due date is {sourceDue:yyyy-MM-dd}; last calibration + interval gives {calculated:yyyy-MM-dd}. The source date is retained.");
            }
            catch (InvalidStoreCommandException exception)
            {
                // A failed calculation becomes a row flag instead of aborting the preview.
                Flag("NextDueDate", exception.Message);
            }
        }
        // The default fills only blank statuses; text that matches no known status is flagged
        // rather than replaced by the default.
        if (Text("Status").Length == 0 && profile.DefaultStatus is { } defaultStatus)
            Standardize("Status", defaultStatus, "Confirmed default for blank status");
        var status = Status(Text("Status"));
        if (Text("Status").Length == 0)
            Flag("Status", "Choose a status, or select a default for blank status on the Columns step.");
        if (Text("Status").Length > 0 && status is null)
            Flag("Status", "Choose Active, Out of Service, Retired, Lost, or Needs Review.");
        // Recognized synonyms are rewritten to the canonical name, e.g. "oos" becomes "Out of
        // Service".
        if (status != null) Standardize("Status", status, "Standardized status");
        // A blank source is allowed and adds no custom field, while any text not listed here is
        // flagged.
        var source = Text("CalibrationSource").ToLowerInvariant() switch
        {
            "internal" or "in house" or "in-house" => "Internal",
            "external" or "vendor" or "outside" => "Vendor",
            "" => "",
            _ => null
        };
        if (source == null) Flag("CalibrationSource", "Choose Internal or Vendor.");
        else if (source.Length > 0) Standardize("CalibrationSource", source,
            "Standardized calibration source");
        decimal? resolution = null, minimum = null, maximum = null;
        if (Text("Resolution").Length > 0)
        {
            // Only a leading sign and a decimal point are accepted, so "0,001" and "1e-3" fail,
            // and zero or negative values are flagged.
            if (decimal.TryParse(Text("Resolution"), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var value) && value > 0)
                resolution = value;
            else Flag("Resolution", "Enter a positive resolution; put its unit in Measurement unit.");
        }
        if (Text("Range").Length > 0)
        {
            // Two signed decimals joined by to, an en dash, ".." or a hyphen, e.g. "-10 - 10"
            // gives -10 and 10, stored as "-10 to 10". A reversed range such as "5 to 1" is
            // flagged.
            var match = Regex.Match(Text("Range"), @"^\s*([+-]?\d+(?:\.\d+)?)\s*(?:to|–|\.\.|-)\s*([+-]?\d+(?:\.\d+)?)\s*$", RegexOptions.IgnoreCase);
            if (match.Success && decimal.TryParse(match.Groups[1].Value, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var low) && decimal.TryParse(match.Groups[2].Value,
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var high) && low <= high)
            {
                minimum = low; maximum = high;
                Standardize("Range", $"{low.ToString(CultureInfo.InvariantCulture)} to {high.ToString(CultureInfo.InvariantCulture)}", "Standardized range");
            }
            else Flag("Range", "Enter the range as minimum to maximum; put its unit in Measurement unit.");
        }
        // These fields become term selections only at 1 to 160 characters, so longer text is
        // flagged here and left unset by Selection.
        foreach (var field in new[] { "Manufacturer", "StorageLocation", "Department", "Owner", "Calibrator", "MeasurementUnit" })
            if (Text(field).Length > 160) Flag(field, "Use 160 characters or fewer.");
        // Mapped Notes text comes first, then appended columns, comments and color notes in the
        // order collected, then link references, one per line.
        if (Text("Notes").Length > 0) notes.Insert(0, Text("Notes"));
        notes.AddRange(references.Select(r => "Certificate reference: " + r));
        if (notes.Count > 0) Standardize("Notes", string.Join('\n', notes),
            "Preserved notes, comments, references and unmapped columns");
        // A review action or a Needs Review status makes the record import as Needs Review and
        // copies flagged field values into notes.
        var needsReview = action == "review" || status == "Needs Review";
        if (needsReview)
        {
            // Only the first flag for each field is used, and fields with blank values add no
            // note.
            foreach (var flag in flags.DistinctBy(f => f.Field))
                if (Text(flag.Field).Length != 0)
                    notes.Add("Needs Review — " + SpreadsheetFields.Labels.GetValueOrDefault(flag.Field,
                        flag.Field) + ": " + Text(flag.Field));
            // A last date with no valid interval is copied into notes. The schedule keeps that
            // date only when a due date exists, so without one this note is its only record.
            if (interval.Value is null && last is { } unscheduledCalibration)
            {
                notes.Add("Last calibration date (interval needs review): " +
                    $"{unscheduledCalibration:yyyy-MM-dd}");
                changes.Add(new SpreadsheetChange("LastCalibrationDate",
                    Text("LastCalibrationDate"), "Retained in notes and import report",
                    "An unresolved interval cannot establish a native last-calibration schedule"));
            }
            // Assigned directly rather than through Standardize, so this rewrite adds no change
            // entry.
            values["Notes"] = string.Join('\n', notes);
        }
        // Only an ID flag withholds the record here; rows with other flags still get one, and
        // Preview clears it later for duplicate IDs.
        var recordOk = !flags.Any(f => f.Field == "HumanGageId");
        var customFields = new List<GageCustomFieldInput>();
        // A non-blank normalized source is carried as a text custom field named Calibration
        // source.
        if (source != null && source.Length > 0) customFields.Add(new GageCustomFieldInput
        {
            Name = "Calibration source", FieldType = CustomFieldType.Text,
            TextValue = source
        });
        // An unrecognized status falls back to Needs Review, and only an Active row outside review
        // joins the due list. The schedule is Unscheduled only with neither interval nor due date.
        // NextDueDate gets the source or corrected date, never the calculated one: a last date
        // with an interval and a blank due cell shows a due date in the preview but passes null.
        GageRecordInput? record = recordOk ? new GageRecordInput
        {
            HumanGageId = Text("HumanGageId"),
            Description = Text("Description").Length <= 500 ? Text("Description") : null,
            Notes = Text("Notes") + (needsReview && flags.Count > 0
                ? "\nNeeds Review:\n" + string.Join('\n', flags.Select(f => f.Field + ": " + f.Message))
                : ""),
            SerialNumber = Text("SerialNumber"), Model = Text("Model"),
            Manufacturer = Selection("Manufacturer"), StorageLocation = Selection("StorageLocation"),
            Department = Selection("Department"),
            Owner = Selection("Owner") is { } owner ? owner with { TargetType = profile.OwnerKind } : null,
            OwnershipKind = "", Calibrator = Selection("Calibrator"),
            MeasurementUnit = Selection("MeasurementUnit"),
            RangeMinimum = minimum, RangeMaximum = maximum, Resolution = resolution,
            Status = new GageTermSelection { DisplayName = needsReview ? "Needs Review" : status ?? "Needs Review" },
            StatusParticipatesInDueList = !needsReview && status == "Active",
            CustomFields = customFields,
            Schedule = new GageScheduleInput
            {
                Meaning = interval.Value is null && due is null ? ScheduleMeaning.NoSchedule : ScheduleMeaning.Scheduled,
                IntervalValue = interval.Value, IntervalUnit = interval.Unit,
                LastCalibrationDate = interval.Value is not null || due is not null ? last : null,
                NextDueDate = dueWasSourceEntered ? due : null,
                Calendar = new GageCalendarSelection(null, null),
                SkipDirection = "none"
            },
            EffectiveOn = today
        } : null;
        return new SpreadsheetPreviewRow(row.Number, raw, values, flags, changes, action,
            record, references);

        // An unmapped field reads as empty, which is how absent optional columns pass their
        // checks.
        string Text(string field) => values.GetValueOrDefault(field, "");
        // Logs a change only when the value differs, but always writes it.
        void Standardize(string field, string value, string reason)
        {
            var before = Text(field);
            if (value != before) changes.Add(new SpreadsheetChange(field, before, value, reason));
            values[field] = value;
        }
        void Flag(string field, string message) => flags.Add(new SpreadsheetFlag(field, message));
        // The cell's numeric serial is used only when the field was not corrected, because a
        // corrected value must be read as text. An unbound field finds no cell and gets no serial.
        DateOnly? DateValue(string field)
        {
            var binding = profile.Bindings.SingleOrDefault(b => b.Field == field);
            double? chosenSerial = choice?.Values?.ContainsKey(field) == true ? null
                : row.Cells.FirstOrDefault(c => c.Column == binding?.Column)?.Number;
            var date = Date(Text(field), chosenSerial, date1904,
                profile.DateOrder);
            if (date.Error != null) Flag(field, date.Error!);
            if (date.Value is { } value)
            {
                var text = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // When a serial was converted, the log records the serial and its date system
                // before the text standardization entry.
                if (chosenSerial is { } serial)
                    changes.Add(new SpreadsheetChange(field,
                        $"Excel serial {serial.ToString("R", CultureInfo.InvariantCulture)} ({(date1904 ? "1904" : "1900")} date system)",
                        text, "Converted Excel date"));
                Standardize(field, text, "Standardized date");
            }
            return date.Value;
        }
        // Empty text, or text over 160 characters, yields null and leaves the term unset.
        GageTermSelection? Selection(string field)
        {
            var text = Text(field);
            return text.Length is > 0 and <= 160 ? new GageTermSelection { DisplayName = text } : null;
        }
    }

    /// <summary>
    /// Named frequencies become amount-and-unit text first. A bare number takes bareUnit, so "12"
    /// with months gives (12, "months"), and without a unit it returns the no-unit error; amounts
    /// must be 1 to 10,000.
    /// </summary>
    public static (int? Value, string? Unit, string? Error) Interval(string value,
        string? bareUnit = null)
    {
        var text = value.Trim().ToLowerInvariant();
        text = text switch
        {
            "annual" or "yearly" or "annually" => "1 years",
            "semi-annual" or "semi annual" or "semiannual" => "6 months",
            "monthly" => "1 months",
            "quarterly" => "3 months",
            "weekly" => "1 weeks",
            "daily" => "1 days",
            _ => text
        };
        // The unit may follow the number directly or after spaces, so "2 yrs" gives 2 years, while
        // "2 years 6 months" fails.
        var match = Regex.Match(text, @"^([+-]?\d+)\s*(d|day|days|wk|wks|week|weeks|mo|mos|month|months|yr|yrs|year|years)?$");
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var amount) || amount is <= 0 or > 10000)
            return (null, null, "Enter a positive whole-number interval from 1 to 10,000, including its unit.");
        var unit = match.Groups[2].Value;
        // A bareUnit outside the listed spellings also maps to empty and produces the no-unit
        // error.
        if (unit.Length == 0) unit = bareUnit ?? "";
        unit = unit switch
        {
            "d" or "day" or "days" => "days",
            "wks" or "week" or "wk" or "weeks" => "weeks",
            "mos" or "mo" or "month" or "months" => "months",
            "yrs" or "year" or "yr" or "years" => "years",
            _ => ""
        };
        return unit.Length == 0
            ? (null, null, "This interval has no unit. Choose its unit or enter it in this row.")
            : (amount, unit, null);
    }

    public static (DateOnly? Value, string? Error) Date(string value,
        double? serial, bool date1904, string order)
    {
        // Blank text returns neither a value nor an error. When a serial is present, the text is
        // not parsed.
        if (value.Length == 0) return (null, null);
        if (serial is { } number)
        {
            // Negative and fractional serials are rejected, as is serial 60 in the 1900 system;
            // later 1900-system serials are shifted back one day below.
            if (number < 0 || number != Math.Truncate(number) || (!date1904 && number == 60))
                return (null, "This Excel date is invalid or includes a time. Enter the intended date.");
            try
            {
                // In the 1900 system serials count from 1899-12-31, so 59 gives 1900-02-28 and 61,
                // less one, gives 1900-03-01. In the 1904 system, 0 is 1904-01-01.
                var origin = new DateOnly(date1904 ? 1904 : 1899, date1904 ? 1 : 12, date1904 ? 1 : 31);
                return (origin.AddDays(checked((int)number - (!date1904 && number > 60 ? 1 : 0))), null);
            }
            catch (Exception exception) when (exception is OverflowException or ArgumentOutOfRangeException)
            {
                return (null, "This Excel date is outside the supported calendar.");
            }
        }
        // Exact invariant-culture formats are tried first, so ISO and month-name dates never
        // depend on DateOrder.
        string[] formats = ["yyyy-MM-dd", "yyyy/M/d", "yyyyMMdd", "d MMM yyyy", "d-MMM-yyyy",
            "MMM d yyyy", "MMM d, yyyy", "MMMM d, yyyy", "d MMMM yyyy"];
        if (DateOnly.TryParseExact(value, formats, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var parsed)) return (parsed, null);
        var match = Regex.Match(value, @"^(\d{1,2})[/.\-](\d{1,2})[/.\-](\d{4})$");
        if (match.Success)
        {
            var first = int.Parse(match.Groups[1].Value);
            var second = int.Parse(match.Groups[2].Value);
            var year = int.Parse(match.Groups[3].Value);
            // Two different numbers that are both 12 or below are ambiguous under "ask", e.g.
            // "03/04/2024"; equal numbers such as "04/04/2024" read the same either way.
            if (first <= 12 && second <= 12 && first != second && order == "ask")
                return (null, "Day/month order is ambiguous. Choose a date order or enter YYYY-MM-DD.");
            // A first number above 12 must be the day, and dmy swaps the pair, so "03/04/2024"
            // becomes 3 April. A second number above 12 keeps the first as the month under either
            // order.
            var month = first > 12 || second <= 12 && order == "dmy" ? second : first;
            var day = first > 12 || second <= 12 && order == "dmy" ? first : second;
            // Impossible dates such as "31/31/2024" fall through to the generic error.
            try { return (new DateOnly(year, month, day), null); } catch (ArgumentOutOfRangeException) { }
        }
        return (null, "Date could not be read. Enter YYYY-MM-DD.");
    }

    /// <summary>
    /// Maps HeaderKey-normalized text to a canonical status; blank or unknown text returns null,
    /// which callers treat as unrecognized.
    /// </summary>
    private static string? Status(string value) => SpreadsheetFields.HeaderKey(value) switch
    {
        "" => null,
        "active" or "in service" or "available" => "Active",
        "out of service" or "inactive" or "oos" => "Out of Service",
        "scrapped" or "disposed" or "retired" => "Retired",
        "missing" or "lost" => "Lost",
        "needs review" => "Needs Review",
        _ => null
    };
}
