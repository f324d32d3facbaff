using System.Text.Json;
using AllaVia.Store;

namespace AllaVia.Sidecar;

/// <summary>Exact, bounded, read-only projections over one authoritative committed database snapshot. No legacy bytes.</summary>
internal sealed class LiveViewerProjection(string path)
{
    private string databasePath = path;

    /// <summary>
    /// Culture-invariant formatting keeps search and sort results the same on any machine. For
    /// example, a date is always shown as 2024-03-05 and never in a local format. Null becomes an
    /// empty string, so null and empty cells sort together.
    /// </summary>
    static string Text(object? value) => value switch
    {
        null => "",
        DateOnly d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset t => t.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        bool b => b ? "Yes" : "No",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };
    static ViewerField F(string label, object? value) => new(label, Text(value));
    static ViewerSection S(string title, params ViewerField[] fields) => new(title, fields);
    /// <summary>
    /// InProgress is shown as "In progress", and every other state shows its enum name.
    /// </summary>
    static string State(CalibrationState state) => state == CalibrationState.InProgress ? "In progress" : state.ToString();
    /// <summary>
    /// A required value must be a JSON string of 1 to 256 characters. Missing, empty, too long or
    /// non-string values all get the same request error.
    /// </summary>
    static string Required(JsonElement q, string key)
    {
        return q.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String &&
               p.GetString() is { Length: > 0 and <= 256 } value ? value
            : throw new SidecarRequestException("Viewer.Query", "Choose an existing saved record.");
    }
    internal object Read(JsonElement q)
    {
        // This stamp is taken before any data is read. It is also returned as the revision, so a
        // response that passes the check describes exactly this committed state.
        var before = StoreReader.ReadCommitStamp(databasePath);
        // Single requires exactly one shop revision. It throws when there are none or more than
        // one.
        var info = StoreReader.ReadCurrent<ShopRevision>(databasePath).Single();
        // Today is computed in the shop's own time zone. Due and usage states in the gage register
        // depend on this date.
        var today = ShopClock.Today(info.TimeZoneId);
        var result = Required(q, "kind") switch
        {
            "info" => (object)new { name = info.DisplayName, today },
            "gages" => Gages(q, today),
            "calibrations" => Calibrations(q),
            "instructions" => Instructions(q),
            "gage" => Gage(Required(q, "id")),
            "calibration" => Calibration(Required(q, "id")),
            "instruction" => Instruction(Required(q, "id")),
            "document" => DocumentChunk(q),
            _ => throw new SidecarRequestException("Viewer.ReadOnly", "Viewer connections only inspect saved records. That operation is not available.")
        };
        if (before != StoreReader.ReadCommitStamp(databasePath)) throw new SidecarRequestException("Viewer.Changed", "The shop saved a change during this read. Refresh to see a consistent result.");
        return new { refreshedAtUtc = DateTimeOffset.UtcNow, revision = before, customerName = info.DisplayName, result };
    }
    // Sorting and searching are deterministic across the whole filtered snapshot; the response is still
    // limited to one 100-row page so large shops do not depend on webviews retaining every row.
    static object Page(JsonElement q, string[] columns, IEnumerable<ViewerRow> source)
    {
        // A JSON null search is treated like an empty search. A value that is not a string makes
        // GetString throw.
        var search = q.TryGetProperty("search", out var s) ? s.GetString() ?? "" : "";
        if (search.Length > 200) throw new SidecarRequestException("Viewer.Query", "Search is limited to 200 characters.");
        // A missing offset or sort defaults to 0. A non-numeric value makes GetInt32 throw before
        // the range check runs.
        var offset = q.TryGetProperty("offset", out var o) ? o.GetInt32() : 0;
        var sort = q.TryGetProperty("sort", out var c) ? c.GetInt32() : 0;
        if (offset < 0 || sort < 0 || sort >= columns.Length) throw new SidecarRequestException("Viewer.Query", "Choose an existing page and column.");
        // Search and sort an authoritative text projection. Text(null) is exactly the empty column value.
        var ordered = source.Select(r => r with { Cells = r.Cells.Select(Text).ToArray() }).Where(r => r.Cells.Any(c => c.Contains(search, StringComparison.OrdinalIgnoreCase)));
        // Ties on the sort column fall back to the row id. Without that second key, rows with
        // equal cells could swap places between requests, and pages could repeat or skip rows.
        ordered = q.TryGetProperty("descending", out var d) && d.GetBoolean() ? ordered.OrderByDescending(r => r.Cells[sort], StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Id) : ordered.OrderBy(r => r.Cells[sort], StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Id);
        var filtered = ordered.ToArray();
        // totalCount counts the whole filtered set, not the page. With 250 matches and offset 200,
        // the page returns the last 50 rows. An offset past the end returns an empty page rather
        // than an error.
        return new { columns, totalCount = filtered.Length, offset, rows = filtered.Skip(offset).Take(100).ToArray() };
    }
    /// <summary>
    /// The header order must match the cell order, because the sort index picks both. This register
    /// has 13 columns and 13 cells, and the calibration and instruction lists follow the same rule.
    /// </summary>
    object Gages(JsonElement q, DateOnly today) => Page(q, new[] { "Gage ID", "Description", "Status", "Type", "Owner", "Last cal", "Next due", "Serial", "Location", "Assignment", "Work", "Checked out to", "Usage" },
        StoreReader.ReadGageRegister(databasePath, today).Rows.Select(g => new ViewerRow(g.GageUuid.ToString("D"), [g.HumanGageId, g.Description, Text(g.Status), Text(g.Kind),
            Text(g.Owner), Text(g.LastCalibrationDate), Text(g.NextDueDate), Text(g.SerialNumber), Text(g.StorageLocation), Text(g.Assignment),
            g.InProgress ? "In progress" : "", Text(g.CustodyHolder), Text(g.UsageState)])));
    object Calibrations(JsonElement q) => Page(q, new[] { "Gage ID", "Date", "State", "Outcome", "Work type", "Performed by", "Certificate", "Description" },
        StoreReader.ReadCalibrationHistory(databasePath).Rows.Select(c => new ViewerRow(c.RevisionId, [c.HumanGageId, Text(c.PerformedOn),
            State(c.State), c.Outcome, c.WorkType, Text(c.PerformedBy), Text(c.CertificateNumber), c.Description])));
    object Instructions(JsonElement q) => Page(q, new[] { "Instruction", "Revision", "Title", "Effective date", "Retired date" },
        StoreReader.ReadProcedureLibrary(databasePath).Rows.Select(p => new ViewerRow(p.EntityId, [p.ProcedureIdentity, p.RevisionCode,
            p.Title, Text(p.EffectiveDate), Text(p.RetiredDate)])));
    ViewerDetail Gage(string id)
    {
        // The id must parse as a GUID. Guid.Parse throws on anything else.
        var record = StoreReader.ReadGageRecord(databasePath, Guid.Parse(id), false);
        var current = record.Current;
        var sections = new List<ViewerSection>
        {
            S("Overview", F("Description", current.Description), F("Status", current.Status), F("Type", current.Kind),
                F("Serial number", current.SerialNumber), F("Asset number", current.AssetNumber), F("Location", current.StorageLocation),
                F("Assignment", current.Assignment), F("Next due", current.NextDueDate), F("In-progress work", (record.Calibrations ?? Array.Empty<GageCalibrationHistoryRecord>()).Count(c => c.State == CalibrationState.InProgress)), F("Notes", current.Notes)),
            S("Specifications", F("Manufacturer", current.Manufacturer), F("Model", current.Model), F("Unit", current.MeasurementUnit),
                F("Range minimum", current.RangeMinimum), F("Range maximum", current.RangeMaximum), F("Resolution", current.Resolution),
                F("Reference standard", current.IsReferenceStandard), F("Traceability", current.TraceabilityIdentifier), F("Drawing", current.DrawingNumber),
                F("Drawing date", current.DrawingDate), F("Change level", current.ChangeLevel)),
            S("Ownership & purchasing", F("Owner", current.Owner), F("Ownership", current.OwnershipKind), F("In service", current.InServiceDate),
                F("Retired", current.RetirementDate), F("Supplier", current.Supplier), F("Purchase date", current.PurchaseDate), F("Purchase cost", current.PurchaseCost)),
            S("Calibration summary", F("Last calibration", current.LastCalibrationDate), F("Last performed by", current.LastCalibratedBy),
                F("Next due", current.NextDueDate), F("Expected calibrator", current.Calibrator), F("Interval", current.IntervalValue),
                F("Interval unit", current.IntervalUnit), F("Schedule", current.ScheduleMeaning), F("Estimated hours", current.EstimatedCalibrationHours),
                F("Estimated cost", current.EstimatedCalibrationCost), F("Grace days", current.GracePeriodDays), F("Calendar", current.CalendarName),
                F("Calendar anchor", current.CalendarAnchorDate), F("Paused on", current.PausedOn), F("Pause kind", current.PauseKind)),
            new("Shop fields", current.CustomFields.Select(f => F(f.Name, f.DisplayValue)).ToArray())
        };
        foreach (var p in current.TestPoints)
            sections.Add(S("Measurement point · " + p.Name, F("Kind", p.Kind), F("Unit", p.Unit), F("Decimal places", p.DecimalPrecision),
                F("Nominal", p.Nominal), F("Minimum", p.Minimum), F("Maximum", p.Maximum), F("Lower tolerance", p.LowerTolerance), F("Upper tolerance", p.UpperTolerance),
                F("Tolerance kind", p.ToleranceKind), F("Comments", p.Comments),
                F("Required standards", string.Join("; ", p.Standards.Select(s => s.HumanGageId + " · " + s.RequirementNote)))));
        foreach (var p in current.Procedures)
            sections.Add(S("Instruction · " + p.Title, F("Identity", p.ProcedureIdentity), F("Revision", p.RevisionCode), F("Purpose", p.Purpose), F("Text", p.Text)));
        sections.Add(new("Activity", (record.Activity ?? Array.Empty<GageActivityEntry>()).Select(a => F(Text(a.RecordedAtUtc) + " · " + a.CommandType,
            a.RecordedBy + " · " + a.Outcome + " · " + a.Reason + "\n" + string.Join("\n", a.Facts.Select(f => f.Text)))).ToArray()));
        var documents = Files("gage", id).ToList();
        var photo = current.Photo;
        // The photo is inserted at position 0 so it leads the document list, ahead of attached
        // files.
        if (photo is not null)
            documents.Insert(0, new("photo", photo.AttachmentRevisionId, id, photo.OriginalFilename, photo.MimeType,
                photo.ByteLength, photo.ContentSha256, photo.IsMissing));
        return new ViewerDetail(current.HumanGageId, sections,
            (record.Calibrations ?? Array.Empty<GageCalibrationHistoryRecord>()).Select(c => new ViewerLink($"{c.PerformedOn:yyyy-MM-dd} · {c.WorkType} · {State(c.State)} · {c.Outcome}", "calibration", c.RevisionId)).ToArray(), documents);
    }
    ViewerDetail Calibration(string id)
    {
        // One authoritative snapshot, read exactly once. A deleted point or instruction is historical prose, never a join.
        var record = StoreReader.ReadCalibrationRecord(databasePath, id);
        var current = record.Record;
        var sections = new List<ViewerSection>
        {
            S("Work details", F("State", State(record.State)), F("Current version", record.IsCurrent), F("Date", current.PerformedOn), F("Time", current.PerformedLocalTime), F("Shop time zone", record.ShopTimeZoneId), F("Type", current.WorkType), F("Outcome", current.Outcome), F("As found condition", current.AsFoundCondition), F("Performer", current.Performer?.DisplayName), F("Provider", current.Provider?.DisplayName), F("Department", current.Department?.DisplayName), F("Recorded by", record.RecordedBy), F("Recorded at", record.RecordedAtUtc), F("Certificate", current.CertificateNumber), F("Certificate issuer", current.CertificateIssuer), F("Findings", current.Findings), F("Action required", current.ActionRequired), F("Adjusted", current.Adjusted), F("Actual hours", current.ActualHours), F("Actual cost", current.ActualCost), F("Job", current.JobReference), F("Purchase order", current.PurchaseOrder), F("Customer", current.CustomerReference), F("Account", current.AccountReference), F("Uncertainty", current.UncertaintyValue), F("Uncertainty unit", current.UncertaintyUnit), F("Uncertainty kind", current.UncertaintyKind))
        };
        foreach (var e in current.Environment ?? [])
            sections.Add(S("Environment · " + e.Kind, F("Value", e.Value), F("Unit", e.Unit), F("Note", e.Note)));
        void standards(string title, IEnumerable<CalibrationStandardInput> source)
        {
            foreach (var st in source ?? Array.Empty<CalibrationStandardInput>())
                sections.Add(S(title + " · " + st.HumanGageIdAtUse, F("ID at use", st.HumanGageIdAtUse),
                    F("Traceability at use", st.TraceabilityIdentifierAtUse), F("Certificate at use", st.CertificateNumberAtUse),
                    F("Due state at use", st.DueStateAtUse), F("Due date at use", st.DueDateAtUse)));
        }
        standards("Calibration standard", current.Standards);
        foreach (var reading in current.Readings ?? Array.Empty<CalibrationReadingInput>())
        {
            // When the point revision is not among the record's points, the label falls back to
            // the raw point revision id. Two points with the same revision id make SingleOrDefault
            // throw.
            var point = record.Points.SingleOrDefault(p => p.Point.RevisionId == reading.PointRevisionId)?.Point;
            sections.Add(S("Reading · " + (point?.Name ?? reading.PointRevisionId) + " · " + reading.Sequence, F("As found", reading.AsFoundValue), F("As left", reading.AsLeftValue),
                F("Attribute result", reading.AttributeResult), F("Attribute as found", reading.AttributeReadings?.AsFound), F("Attribute as left", reading.AttributeReadings?.AsLeft),
                F("Unit", reading.Unit), F("Decimal places", reading.OriginalPrecision),
                F("Assessment", reading.EvaluatedResult), F("Limited-use minimum", reading.LimitedUseMinimum),
                F("Limited-use maximum", reading.LimitedUseMaximum), F("Limited-use reason", reading.LimitedUseReason)));
            foreach (var rep in reading.Repeats ?? Array.Empty<CalibrationRepeatInput>())
                sections.Add(S("Repeat " + rep.RepeatNumber, F("As found", rep.AsFoundValue), F("As left", rep.AsLeftValue), F("Attribute result", rep.AttributeResult), F("Attribute as found", rep.AttributeReadings?.AsFound), F("Attribute as left", rep.AttributeReadings?.AsLeft)));
            standards("Reading standard · " + (point?.Name ?? reading.PointRevisionId) + " · " + reading.Sequence, reading.Standards);
        }
        // The exact immutable instruction text frozen into this work.
        foreach (var procedure in record.Instructions)
            sections.Add(S("Instruction · " + procedure.Title, F("Identity", procedure.Identity), F("Revision", procedure.Revision), F("Text", procedure.Text)));
        var links = new List<ViewerLink> { new("Gage " + record.HumanGageId, "gage", current.GageUuid.ToString("D")) };
        links.AddRange((record.SavedVersions ?? Array.Empty<CalibrationSavedVersion>()).Select(v => new ViewerLink(Text(v.RecordedAtUtc) + " · " + (v.IsCurrent ? "Current" : "Earlier revision"), "calibration", v.RevisionId)));
        var documents = Files("calibration", id).ToList();
        // Certificates are listed with byte length 0, and their real size is known only when they
        // are read. The final flag is set when a certificate is not Issued or belongs to an
        // earlier calibration revision.
        documents.AddRange(StoreReader.ReadCertificateReview(databasePath, id).History.Select(c => new ViewerDocument("certificate", c.RevisionId, id, c.Filename, "application/pdf", 0, c.PdfSha256, false,
            CertificateNotice(c),
            c.DispositionVersion,
            c.Disposition != "Issued" || !c.IsCurrentCalibrationRevision)));
        // Plain-text instructions already appear as section text. Only other media types with a
        // revision id become downloadable documents. A null or zero length is marked as missing.
        documents.AddRange(record.Instructions.Where(i => i.InstructionRevisionId is not null && i.MediaType != "text/plain")
            .Select(i => new ViewerDocument("frozenInstruction", i.InstructionRevisionId!, id, "Instruction" + Extension(i.MediaType), i.MediaType, i.ByteLength ?? 0, null, i.ByteLength is null or 0)));
        return new ViewerDetail(record.HumanGageId + " · " + Text(current.PerformedOn), sections, links, documents);
    }
    static string CertificateNotice(CertificateHistoryItem certificate) => (
        certificate.Disposition.ToUpperInvariant() + " · " + (certificate.IsCurrentCalibrationRevision ? "Current" : "Earlier") + " calibration revision" + (certificate.ReplacedByNumber is null ? "" : "\nReplaced by " + certificate.ReplacedByNumber) + (certificate.ReplacesNumber is null ? "" : "\nReplaces " + certificate.ReplacesNumber) + string.Concat(certificate.Events.Select(e => "\n" + (e.Kind == "withdraw" ? "Withdrawal" : "Replacement") + " · " + e.Reason)) + "\nOriginal saved PDF; a certificate is not permission to use a gage.");
    ViewerDetail Instruction(string id)
    {
        var versions = StoreReader.ReadProcedureHistory(databasePath, id);
        // The first version in the history is treated as current for the title and gage links. An
        // empty history makes First throw.
        var current = versions.First();
        var sections = versions.Select(p => S(p.ProcedureIdentity + " · " + p.RevisionCode, F("Title", p.Title), F("Effective", p.EffectiveDate),
            F("Retired", p.RetiredDate), F("Text", p.Text), F("Recorded by", p.RecordedBy), F("Recorded at", p.RecordedAtUtc))).ToArray();
        return new ViewerDetail(current.Title, sections, current.Gages.Select(g => new ViewerLink(g.HumanGageId + " · " + g.Description, "gage", g.GageUuid.ToString("D"))).ToArray(),
            versions.Where(v => v.MediaType != "text/plain").Select(v => new ViewerDocument("instruction", v.RevisionId, id, "Instruction" + Extension(v.MediaType), v.MediaType, v.ByteLength ?? 0, null, v.ByteLength is null or 0)).ToArray());
    }
    IEnumerable<ViewerDocument> Files(string kind, string id) => StoreReader.ReadRecordFiles(databasePath, kind, id, true, true).Files.Select(f => new ViewerDocument(kind, f.AttachmentRevisionId, id, f.Filename, f.MimeType, f.ByteLength, f.Sha256, f.IsMissing));
    /// <summary>
    /// Any media type not listed here gets a ".txt" name.
    /// </summary>
    internal static string Extension(string mime) => mime switch { "application/pdf" => ".pdf", "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "image/webp" => ".webp", _ => ".txt" };
    object DocumentChunk(JsonElement q)
    {
        var documentKind = Required(q, "documentKind");
        var parent = Required(q, "parent");
        var id = Required(q, "id");
        // Unlike list paging, a document offset is required. If it is absent, GetProperty throws.
        var offset = q.GetProperty("offset").GetInt32();
        if (offset < 0 || offset > 26_214_400) throw new SidecarRequestException("Viewer.Query", "Invalid document position.");
        string filename, mime, sha;
        long total;
        if (documentKind is "gage" or "calibration")
        {
            // This is the same file listing that Files builds for the detail view. Single throws
            // when the id is not one of this parent's attachments, so an id cannot reach a file
            // from another record.
            var file = StoreReader.ReadRecordFiles(databasePath, documentKind, parent, true, true).Files.Single(f => f.AttachmentRevisionId == id);
            if (file.IsMissing) throw new SidecarRequestException("Viewer.Missing", "The original file bytes were not supplied with this record.");
            (filename, mime, sha, total) = (file.Filename, file.MimeType, file.Sha256, file.ByteLength);
        }
        else if (documentKind == "photo")
        {
            var photo = StoreReader.ReadGageRecord(databasePath, Guid.Parse(parent), false).Current.Photo;
            // The photo is served only if it is the current photo of the named gage and its bytes
            // are present.
            if (photo is null || photo.AttachmentRevisionId != id || photo.IsMissing)
                throw new SidecarRequestException("Viewer.Missing", "This saved photo is not available.");
            (filename, mime, sha, total) = (photo.OriginalFilename, photo.MimeType, photo.ContentSha256, photo.ByteLength);
        }
        else if (documentKind == "certificate")
        {
            // The certificate must appear in this calibration's history before any bytes are read.
            if (!StoreReader.ReadCertificateReview(databasePath, parent).History.Any(c => c.RevisionId == id))
                throw new SidecarRequestException("Viewer.Missing", "That certificate does not belong to this calibration.");
            // The disposition version is optional. A value that is not a string is treated as
            // absent.
            string? certificateVersion = q.TryGetProperty("dispositionVersion", out var version) && version.ValueKind == JsonValueKind.String ? version.GetString() : null;
            var (certificate, certificateBytes) = StoreReader.ReadIssuedCertificate(databasePath, id, true, certificateVersion);
            (filename, mime, sha, total) = (certificate.Filename, "application/pdf", certificate.PdfSha256, certificateBytes.Length);
        }
        else if (documentKind is "instruction" or "frozenInstruction")
        {
            var v = documentKind == "instruction" ? StoreReader.ReadProcedureDocument(databasePath, parent, id) : StoreReader.ReadCalibrationInstructionDocument(databasePath, parent, id);
            if (v.ByteLength is null or < 1 or > 26_214_400) throw new SidecarRequestException("Viewer.Missing", "This instruction has no supported document bytes.");
            (filename, mime, sha, total) = ("Instruction" + Extension(v.MediaType), v.MediaType, v.Sha256, v.ByteLength.Value);
        }
        else throw new SidecarRequestException("Viewer.ReadOnly", "Choose a saved document.");
        // An offset equal to the total length is accepted. A blank hash is rejected because the
        // content is looked up by its hash.
        if (total is < 1 or > 26_214_400 || offset > total || string.IsNullOrWhiteSpace(sha)) throw new SidecarRequestException("Viewer.Missing", "This document is empty, unavailable, or larger than the 25 MiB Viewer limit.");
        // Each call returns at most 256 KiB, which is 262,144 bytes. A 25 MiB document therefore
        // takes 100 calls, and the client advances the offset by the bytes it received.
        return new { filename, mimeType = mime, byteLength = total, sha256 = sha, offset, dataBase64 = StoreReader.ReadDocumentContentChunk(databasePath, sha, offset, 256 * 1024) };
    }
}
