using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using AllaVia.Importing;

namespace AllaVia.Sidecar;

/// <summary>
/// Opens the native Windows Common Item Dialog in folder-picking mode. It does not use WinForms,
/// and the dialog runs on an isolated thread prepared for COM.
/// </summary>
internal static class NativeFolderDialog
{
    private const uint NoChangeDirectory = 0x00000008u;
    private const uint FolderPicking = 0x20;
    private const uint FileSystem = 0x00000040u;
    private const uint PathMustExist = 0x00000800u;
    private const uint DontAddToRecent = 0x02000000u;
    internal const uint FolderOptions =
        NoChangeDirectory | FolderPicking | FileSystem | PathMustExist | DontAddToRecent;
    private static readonly Guid FileDialogClsid = new("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
    /// <summary>
    /// Methods are called by vtable slot, so they must stay in this order, starting with Show from
    /// IModalWindow; reordering or removing one calls the wrong native method.
    /// </summary>
    [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileDialog
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so a cancelled dialog can be told
        /// apart from a failure.
        /// </summary>
        [PreserveSig] int Show(nint owner);
        void SetFileTypes(uint count, nint filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem selection);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out nint name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem result);
        void AddPlace(IShellItem item, uint location);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(in Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
    }
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        void BindToHandler(nint context, in Guid handler, in Guid iid, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, out nint name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint coInit);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();

    internal static string? ChooseExportParent() =>
        Choose("Choose where to create a new private AllaVia export folder");
    internal static string? ChooseImportRoot() =>
        Choose("Choose the LOCAL COPY folder containing your attachment files");

    /// <summary>
    /// Returns null only when the user cancels; every other failure throws.
    /// </summary>
    private static string? Choose(string title) => OnSta(() =>
    {
        var dialog = CreateConfiguredDialog();
        try
        {
            dialog.SetTitle(title);
            if (!WasChosen(dialog.Show(NativeDialogOwner.Current())))
            {
                return null;
            }
            dialog.GetResult(out var result);
            try
            {
                // COM allocates the returned string, so it is freed in the finally even when
                // validation throws; PtrToStringUni copies it first.
                result.GetDisplayName(0x80058000, out var path);
                try
                {
                    var selected = Marshal.PtrToStringUni(path);
                    if (string.IsNullOrWhiteSpace(selected) || !Path.IsPathFullyQualified(selected)
                        || !Directory.Exists(selected))
                    {
                        throw new SidecarRequestException(
                            "FilePickerFailure", "Windows did not return an existing filesystem folder.");
                    }
                    return Path.GetFullPath(selected);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(path);
                }
            }
            finally
            {
                // Releases the COM objects now, on the STA thread, rather than leaving them to the
                // finalizer after CoUninitialize.
                Marshal.FinalReleaseComObject(result);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(dialog);
        }
    });

    internal static IFileDialog CreateConfiguredDialog()
    {
        var dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(FileDialogClsid, true)!)!;
        try
        {
            dialog.GetOptions(out var current);
            // Adds the folder options to the dialog's defaults rather than replacing them.
            dialog.SetOptions(current | FolderOptions);
            dialog.SetTitle("Choose where to create a new private AllaVia export folder");
            dialog.SetOkButtonLabel("Use this location");
            return dialog;
        }
        catch
        {
            // The caller never receives the dialog on failure, so it is released here.
            Marshal.FinalReleaseComObject(dialog);
            throw;
        }
    }

    internal static bool WasChosen(int result)
    {
        const int cancelled = unchecked((int)0x800704C7); // HRESULT_FROM_WIN32(ERROR_CANCELLED)
        if (result == cancelled)
        {
            return false;
        }
        // Any other negative HRESULT is a real failure; success codes count as a choice.
        if (result < 0)
        {
            throw new SidecarRequestException(
                "FilePickerFailure",
                $"The Windows folder picker failed (0x{result:X8}). You can enter the full export path instead.");
        }
        return true;
    }

    /// <summary>
    /// Runs work on a new STA thread and blocks until it ends, rethrowing its exception with the
    /// original stack trace.
    /// </summary>
    internal static T OnSta<T>(Func<T> work)
    {
        T? result = default;
        ExceptionDispatchInfo? error = null;
        var thread = new Thread(() =>
        {
            var initialised = false;
            try
            {
                Marshal.ThrowExceptionForHR(CoInitializeEx(0, 2)); // COINIT_APARTMENTTHREADED
                initialised = true;
                result = work();
            }
            catch (Exception exception)
            {
                error = ExceptionDispatchInfo.Capture(exception);
            }
            finally
            {
                // S_FALSE (already initialised) is non-negative and does not throw, but still
                // needs a matching CoUninitialize.
                if (initialised)
                {
                    CoUninitialize();
                }
            }
        })
        {
            // A background thread does not keep the process alive.
            IsBackground = true,
            Name = "AllaVia folder picker",
        };
        // Apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        error?.Throw();
        return result!;
    }
}
