/*
 * Lists and launches the Windows shell's registered handlers for a file extension, and reports
 * each outcome as one line of JSON on standard output. Handlers wraps the shell's handler
 * enumerator. List walks it twice, recommended handlers first, to build a deduplicated app list.
 * Open finds one handler by its name, turns the given files into shell item IDs under their shared
 * folder, wraps them in a data object and asks the handler to open it. Dialog shows the shell's
 * own Open With window instead. Each public entry runs its body through OfficeBridge.RunSta and
 * returns the exit code it produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;

namespace BelleDex;

internal static class OpenWith
{
    /// <summary>
    /// Filter values passed to SHAssocEnumHandlers; List uses both, Open only the unfiltered one.
    /// </summary>
    const int ASSOC_FILTER_NONE = 0;
    const int ASSOC_FILTER_RECOMMENDED = 1;
    const int OAIF_ALLOW_REGISTRATION = 0x00000001;
    const int OAIF_EXEC = 0x00000004;

    /// <summary>
    /// Method order must follow the native interface's vtable. PreserveSig makes each call return
    /// its HRESULT instead of throwing, so callers test for 0.
    /// </summary>
    [ComImport, Guid("F04061AC-1659-4a3f-A954-775AA57FC083"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAssocHandler
    {
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string ppszPath, out int pIndex);
        [MethodImpl(MethodImplOptions.PreserveSig)] int IsRecommended();
        [MethodImpl(MethodImplOptions.PreserveSig)] int MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Invoke(IDataObject pdo);
        [MethodImpl(MethodImplOptions.PreserveSig)] int CreateInvoker(IDataObject pdo, out nint ppInvoker);
    }

    [ComImport, Guid("973810ae-9599-4b88-9e4d-6ee98c9552da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IEnumAssocHandlers
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IAssocHandler[] rgelt, out uint pceltFetched);
    }

    static void Write(object message) => Console.WriteLine(JsonSerializer.Serialize(message));

    /// <summary>
    /// Yields nothing if the shell call fails. Otherwise it fetches one handler per Next call into
    /// a reused one-slot array until Next fails or fetches none. List and Open release the handlers
    /// they use with Marshal.ReleaseComObject.
    /// </summary>
    static IEnumerable<IAssocHandler> Handlers(string ext, int filter)
    {
        if (SHAssocEnumHandlers(ext, filter, out var e) != 0 || e is null) yield break;
        var one = new IAssocHandler[1];
        while (e.Next(1, one, out var got) == 0 && got == 1) yield return one[0];
    }

    public static int List(string ext) => OfficeBridge.RunSta(() =>
    {
        var rows = new List<object>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The recommended pass runs first, so an app that both passes return is kept from that
        // pass, and seen skips its later duplicate.
        foreach (var filter in new[] { ASSOC_FILTER_RECOMMENDED, ASSOC_FILTER_NONE })
        {
            foreach (var h in Handlers(ext, filter))
            {
                try
                {
                    // continue still runs the finally below, so skipped handlers are released too.
                    if (h.GetName(out var id) != 0 || string.IsNullOrEmpty(id) || !seen.Add(id)) continue;
                    h.GetUIName(out var name);
                    string? icon = null;
                    var index = 0;
                    if (h.GetIconLocation(out var path, out var i) == 0) { icon = path; index = i; }
                    // An empty display name falls back to the id's file name, so an id of
                    // C:\Apps\viewer.exe gives viewer. IsRecommended returning 0 marks the app as
                    // recommended.
                    rows.Add(new { id, name = string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(id) : name, icon, iconIndex = index, recommended = h.IsRecommended() == 0 });
                }
                finally { Marshal.ReleaseComObject(h); }
            }
        }
        Write(new { result = "apps", apps = rows });
        return 0;
    });

    public static int Open(string ext, string id, string[] files) => OfficeBridge.RunSta(() =>
    {
        // Matches the id that List reported, ignoring case. A missing handler is answered before
        // the try, so the finally never sees a null handler.
        var handler = Handlers(ext, ASSOC_FILTER_NONE)
            .FirstOrDefault(h => h.GetName(out var sid) == 0 && string.Equals(sid, id, StringComparison.OrdinalIgnoreCase));
        if (handler is null) { Write(new { result = "error", message = "That app is no longer installed." }); return 1; }

        var pidls = new List<nint>();
        nint folderPidl = 0, dataPtr = 0;
        try
        {
            foreach (var f in files)
            {
                // Each full path becomes an absolute item ID list allocated by the shell. A
                // failure ends in the error reply, and the IDs already parsed are still freed in
                // finally.
                if (SHParseDisplayName(Path.GetFullPath(f), 0, out var pidl, 0, out _) != 0)
                    throw new InvalidOperationException("A file could not be found.");
                pidls.Add(pidl);
            }
            // SHCreateDataObject takes one parent folder plus child IDs relative to it, so every
            // file must share the first file's folder.
            var dir = Path.GetDirectoryName(Path.GetFullPath(files[0]));
            if (files.Any(f => !string.Equals(Path.GetDirectoryName(Path.GetFullPath(f)), dir, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The files must be in one folder.");
            if (SHParseDisplayName(dir!, 0, out folderPidl, 0, out _) != 0)
                throw new InvalidOperationException("The folder could not be found.");

            // ILFindLastID returns pointers into the full lists rather than copies, so pidls must
            // stay allocated until the data object exists; they are freed only in finally.
            var children = pidls.Select(ILFindLastID).ToArray();
            var iid = typeof(IDataObject).GUID;
            var hr = SHCreateDataObject(folderPidl, (uint)children.Length, children, 0, ref iid, out dataPtr);
            if (hr != 0) Marshal.ThrowExceptionForHR(hr);
            // The wrapper holds its own reference, and dataPtr's reference is dropped separately
            // in finally.
            var data = (IDataObject)Marshal.GetObjectForIUnknown(dataPtr);
            hr = handler.Invoke(data);
            if (hr != 0) Marshal.ThrowExceptionForHR(hr);
            Write(new { result = "opened" });
            return 0;
        }
        catch (Exception ex) { Write(new { result = "error", message = ex.Message }); return 1; }
        finally
        {
            foreach (var p in pidls) CoTaskMemFree(p);
            if (folderPidl != 0) CoTaskMemFree(folderPidl);
            if (dataPtr != 0) Marshal.Release(dataPtr);
            Marshal.ReleaseComObject(handler);
        }
    });

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OPENASINFO { [MarshalAs(UnmanagedType.LPWStr)] public string pcszFile; [MarshalAs(UnmanagedType.LPWStr)] public string pcszClass; public int oaifInFlags; }

    public static int Dialog(string file) => OfficeBridge.RunSta(() =>
    {
        // The flags let the dialog register the chosen app and then run the file.
        var info = new OPENASINFO { pcszFile = Path.GetFullPath(file), pcszClass = null, oaifInFlags = OAIF_ALLOW_REGISTRATION | OAIF_EXEC };
        // A parent of zero gives the dialog no owner window.
        var hr = SHOpenWithDialog(0, ref info);
        // Any other HRESULT becomes error. The return value stays 0 in every case, so callers must
        // read the outcome from the JSON.
        Write(hr == 0 ? new { result = "opened" } : new { result = hr == unchecked((int)0x800704C7) ? "cancelled" : "error" });
        return 0;
    });

    [DllImport("shell32.dll", EntryPoint = "SHAssocEnumHandlers", CharSet = CharSet.Unicode)]
    static extern int SHAssocEnumHandlers(string pszExtra, int afFilter, out IEnumAssocHandlers ppEnumHandler);
    [DllImport("shell32.dll", EntryPoint = "SHParseDisplayName", CharSet = CharSet.Unicode)]
    static extern int SHParseDisplayName(string pszName, nint pbc, out nint ppidl, uint sfgaoIn, out uint psfgaoOut);
    [DllImport("shell32.dll", EntryPoint = "ILFindLastID")]
    static extern nint ILFindLastID(nint pidl);
    [DllImport("shell32.dll", EntryPoint = "SHCreateDataObject")]
    static extern int SHCreateDataObject(nint pidlFolder, uint cidl, nint[] apidl, nint pdtInner, ref Guid riid, out nint ppv);
    [DllImport("ole32.dll", EntryPoint = "CoTaskMemFree")]
    static extern void CoTaskMemFree(nint pv);
    [DllImport("shell32.dll", EntryPoint = "SHOpenWithDialog", CharSet = CharSet.Unicode)]
    static extern int SHOpenWithDialog(nint hwndParent, ref OPENASINFO poainfo);
}
