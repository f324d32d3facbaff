/*
 * Windows shell file dialogs (open and save) on the same Common Item Dialog code as
 * NativeFolderDialog, the window that owns them, and the desktop mail draft through Simple MAPI.
 * Each chooser returns a full path, or null when the user cancels.
 */
using System.Runtime.InteropServices;

namespace AllaVia.Sidecar;

/// <summary>
/// Each named chooser fixes a title, start folder, suggested name and filters, and passes them
/// through Open or Save to Show, which runs the COM dialog on an STA thread.
/// </summary>
internal static class NativeFileDialogs
{
    /// <summary>
    /// Class IDs used in Show with Type.GetTypeFromCLSID to create the open and save dialog
    /// objects.
    /// </summary>
    private static readonly Guid FileOpenDialogClsid = new("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
    private static readonly Guid FileSaveDialogClsid = new("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B");
    private const uint NoChangeDirectory = 0x00000008u;
    private const uint OverwritePrompt = 0x00000002u;
    private const uint FileSystem = 0x00000040u;
    private const uint PathMustExist = 0x00000800u;
    private const uint FileMustExist = 0x00001000u;
    private const uint NoReadOnlyReturn = 0x00008000u;
    private const uint DontAddToRecent = 0x02000000u;
    /// <summary>
    /// Open needs an existing path and file; Save asks before overwriting and refuses read-only
    /// targets. Neither one changes the process current directory or adds to the recent list.
    /// </summary>
    private const uint OpenOptions = NoChangeDirectory | FileSystem | PathMustExist | FileMustExist | DontAddToRecent;
    private const uint SaveOptions = NoChangeDirectory | FileSystem | PathMustExist | OverwritePrompt | NoReadOnlyReturn | DontAddToRecent;

    private static readonly (string Name, string Pattern) Database = ("AllaVia database (*.gkdb)", "*.gkdb");

    /// <summary>
    /// Turns a start folder path into a shell item for SetFolder; PreserveSig = false makes a
    /// failing HRESULT throw instead of returning.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, nint context, in Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out NativeFolderDialog.IShellItem item);

    internal static string? ChooseDatabase() =>
        Open("Open an AllaVia database", null, Database);
    internal static string? ChooseNewDatabase() =>
        Save("Create a new AllaVia database", null, "Shop.gkdb", Database);
    internal static string? ChooseBackup(string? folder) =>
        Open("Choose an AllaVia backup", folder, ("AllaVia backup (*.gkdb)", "*.gkdb"));
    internal static string? ChooseRestoreTarget(string? folder) =>
        Save("Choose the database to restore", folder, "Shop.gkdb", Database);
    internal static string? ChooseNewRecoveryTarget(string? folder) =>
        Save("Choose a new database for the recovered records", folder, "Recovered.gkdb", Database);
    internal static string? ChooseExportManifest() =>
        Open("Choose manifest.json inside the complete export folder", null, ("Export manifest (manifest.json)", "manifest.json"));
    internal static string? ChooseDraftManifest() =>
        Open("Choose the draft transfer file", null, ("Draft transfer (" + DraftTransferFormat.ManifestName + ")", DraftTransferFormat.ManifestName));
    internal static string? ChooseAiModel() =>
        Open("Choose the downloaded local AI model", null, ("Local AI model (*.gguf)", "*.gguf"));
    /// <summary>
    /// The first pattern lists several extensions, so Show sets no default extension here; "All
    /// files" lets any file be picked.
    /// </summary>
    internal static string? ChooseImportSource() =>
        Open("Choose the database to import", null, ("Database files (*.db;*.sqlite;*.sqlite3;*.mdb;*.accdb)", "*.db;*.sqlite;*.sqlite3;*.mdb;*.accdb"), ("All files (*.*)", "*.*"));
    internal static string? ChooseSpreadsheet() =>
        Open("Choose the spreadsheet to import", null, ("Spreadsheets (*.xlsx;*.xls;*.csv)", "*.xlsx;*.xls;*.csv"));
    internal static string? ChooseImportProfile() =>
        Open("Choose an import mapping", null, ("Import mapping (*.json)", "*.json"));
    internal static string? ChooseNewImportProfile() =>
        Save("Save the import mapping", null, "Import mapping.json", ("Import mapping (*.json)", "*.json"));
    internal static string? ChooseImportAttachment() =>
        Open("Choose a file to import", null, ("All files (*.*)", "*.*"));
    internal static string? ChooseRecoveryKit(string defaultName) =>
        Save("Save the recovery kit", null, defaultName, ("PDF document (*.pdf)", "*.pdf"));

    /// <summary>
    /// The filter follows the suggested name's extension, so a copy keeps its type.
    /// </summary>
    internal static string? ChooseAttachmentCopy(string filename)
    {
        // "Invoice.pdf" yields the filter "PDF file (*.pdf)" with default extension "pdf"; a name
        // without an extension falls back to all files.
        var extension = Path.GetExtension(filename);
        return string.IsNullOrEmpty(extension)
            ? Save("Save a copy", null, filename, ("All files (*.*)", "*.*"))
            : Save("Save a copy", null, filename, (extension.TrimStart('.').ToUpperInvariant() + " file (*" + extension + ")", "*" + extension));
    }

    private static string? Open(string title, string? folder, params (string Name, string Pattern)[] filters) =>
        Show(FileOpenDialogClsid, OpenOptions, title, folder, null, filters);

    private static string? Save(string title, string? folder, string? name, params (string Name, string Pattern)[] filters) =>
        Show(FileSaveDialogClsid, SaveOptions, title, folder, name, filters);

    /// <summary>
    /// Returns null only when the user cancels; every other failure throws.
    /// </summary>
    private static string? Show(Guid clsid, uint options, string title, string? folder, string? name,
        (string Name, string Pattern)[] filters) => NativeFolderDialog.OnSta(() =>
    {
        // throwOnError = true makes an unregistered class ID throw rather than return null.
        var dialog = (NativeFolderDialog.IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true)!)!;
        // Filter strings stay allocated until the dialog has closed.
        var strings = new List<nint>();
        // One block of pointer pairs, label then pattern for each filter, in the layout
        // SetFileTypes reads.
        var specs = Marshal.AllocCoTaskMem(filters.Length * 2 * nint.Size);
        try
        {
            dialog.GetOptions(out var current);
            // Options are added to the dialog's own defaults, not put in their place.
            dialog.SetOptions(current | options);
            dialog.SetTitle(title);
            for (var i = 0; i < filters.Length; i++)
            {
                var label = Marshal.StringToCoTaskMemUni(filters[i].Name);
                var pattern = Marshal.StringToCoTaskMemUni(filters[i].Pattern);
                strings.Add(label);
                strings.Add(pattern);
                // Filter i uses slots 2i and 2i+1: on 64-bit, filter 1 puts its label at offset 16
                // and its pattern at offset 24.
                Marshal.WriteIntPtr(specs, i * 2 * nint.Size, label);
                Marshal.WriteIntPtr(specs, (i * 2 + 1) * nint.Size, pattern);
            }
            dialog.SetFileTypes((uint)filters.Length, specs);
            if (name is not null) dialog.SetFileName(name);
            // A default extension comes only from a single plain "*.ext" first pattern: "*.gkdb"
            // gives "gkdb", so a typed "Shop" is saved as Shop.gkdb; "manifest.json", "*.*" and
            // lists with ";" are skipped.
            if (filters.Length > 0 && filters[0].Pattern.StartsWith("*.", StringComparison.Ordinal)
                && !filters[0].Pattern.Contains(';') && filters[0].Pattern != "*.*")
                dialog.SetDefaultExtension(filters[0].Pattern[2..]);
            // A blank or missing folder is ignored, and the dialog picks its own start location.
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                SHCreateItemFromParsingName(Path.GetFullPath(folder), 0,
                    typeof(NativeFolderDialog.IShellItem).GUID, out var start);
                try { dialog.SetFolder(start); }
                finally { Marshal.FinalReleaseComObject(start); }
            }
            // A result that WasChosen rejects counts as a cancel and returns null; any other
            // failure surfaces as an exception.
            if (!NativeFolderDialog.WasChosen(dialog.Show(NativeDialogOwner.Current())))
                return null;
            dialog.GetResult(out var result);
            try
            {
                result.GetDisplayName(0x80058000, out var path); // SIGDN_FILESYSPATH
                try
                {
                    var selected = Marshal.PtrToStringUni(path);
                    // A blank or relative display name, such as one for a location outside the
                    // filesystem, is refused.
                    if (string.IsNullOrWhiteSpace(selected) || !Path.IsPathFullyQualified(selected))
                        throw new SidecarRequestException("FilePickerFailure", "Windows did not return a filesystem path.");
                    return Path.GetFullPath(selected);
                }
                finally
                {
                    // The shell allocates the display-name string, so it is freed here once it has
                    // been copied.
                    Marshal.FreeCoTaskMem(path);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(result);
            }
        }
        finally
        {
            // Cleanup runs after the dialog is released, so the filter strings and the spec block
            // outlive every use the dialog makes of them.
            Marshal.FinalReleaseComObject(dialog);
            foreach (var text in strings) Marshal.FreeCoTaskMem(text);
            Marshal.FreeCoTaskMem(specs);
        }
    });
}

/// <summary>
/// The window a shell dialog belongs to: the desktop app's window, which is in the foreground
/// while its user asks for a dialog.
/// </summary>
internal static class NativeDialogOwner
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    /// <summary>
    /// This handle owns both the file dialogs and the MAPI mail window.
    /// </summary>
    internal static nint Current() => GetForegroundWindow();
}

/// <summary>How a mail draft request ended.</summary>
internal sealed record MailDraftResult(string Status)
{
    /// <summary>
    /// Shared instances; the Status text is what callers get back.
    /// </summary>
    internal static readonly MailDraftResult Opened = new("opened");
    internal static readonly MailDraftResult Cancelled = new("cancelled");
    internal static readonly MailDraftResult Unavailable = new("unavailable");
}

/// <summary>
/// Opens a new message in the default desktop mail client with one file attached, through Simple
/// MAPI. Nothing is sent: the user reviews and sends the draft.
/// </summary>
internal static class NativeMailDraft
{
    /// <summary>
    /// Sequential layout mirrors the Simple MAPI file descriptor, so the order and types of the
    /// fields must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDesc
    {
        public uint Reserved, Flags, Position;
        public string PathName, FileName;
        public nint FileType;
    }

    /// <summary>
    /// Mirrors the Simple MAPI message; strings marshal as Unicode pointers, and Recips stays zero,
    /// so the draft has no recipients.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessage
    {
        public uint Reserved;
        public string? Subject, NoteText, MessageType, DateReceived, ConversationId;
        public uint Flags;
        public nint Originator;
        public uint RecipCount;
        public nint Recips;
        public uint FileCount;
        public nint Files;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint MAPISendMailW(nint session, nint uiParam, ref MapiMessage message, uint flags, uint reserved);

    /// <summary>
    /// MapiDialog opens the compose window instead of sending, and MapiLogonUi lets the client ask
    /// for logon.
    /// </summary>
    private const uint MapiLogonUi = 0x1, MapiDialog = 0x8;
    private const uint SuccessSuccess = 0, UserAbort = 1;

    /// <summary>
    /// A compatible client is a default mail client registered for Simple MAPI on Windows.
    /// </summary>
    internal static bool HasCompatibleClient()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The default client is the unnamed value of this key; a missing key or a blank value
        // means no client.
        using var clients = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\Mail");
        return clients?.GetValue(null) is string name && !string.IsNullOrWhiteSpace(name);
    }

    internal static MailDraftResult Open(string path, string filename)
    {
        // uint.MaxValue is the all-ones position, which Simple MAPI reads as -1, keeping the
        // attachment out of the body text.
        var file = new MapiFileDesc { Position = uint.MaxValue, PathName = path, FileName = filename };
        var size = Marshal.SizeOf<MapiFileDesc>();
        // Files is a raw pointer, so the descriptor is marshalled into unmanaged memory that lives
        // until the call returns.
        var files = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(file, files, false);
            // The subject is the filename without its extension: "Invoice 12.pdf" gives "Invoice
            // 12".
            var message = new MapiMessage { Subject = Path.GetFileNameWithoutExtension(filename), FileCount = 1, Files = files };
            // Any code other than success or user abort throws, with the MAPI number in the
            // message.
            var result = MAPISendMailW(0, NativeDialogOwner.Current(), ref message, MapiLogonUi | MapiDialog, 0);
            return result switch
            {
                SuccessSuccess => MailDraftResult.Opened,
                UserAbort => MailDraftResult.Cancelled,
                _ => throw new SidecarRequestException("Mail.Failed", $"The mail program could not open a draft (MAPI {result}). Save a copy and attach it yourself.")
            };
        }
        finally
        {
            // DestroyStructure frees the strings that StructureToPtr allocated; only then is the
            // block itself released.
            Marshal.DestroyStructure<MapiFileDesc>(files);
            Marshal.FreeHGlobal(files);
        }
    }
}
