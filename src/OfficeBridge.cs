using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BelleDex;

/// <summary>
/// Turns Word, Excel and PowerPoint files into PDFs by driving the installed
/// Office apps over COM.
///
/// Requests come in as one JSON line each on standard input, and every answer
/// goes out as one JSON line. One app per kind stays open between jobs. The
/// settings that would raise a prompt or show a window are switched off when
/// the app starts, and Word's options are put back when it quits.
///
/// A convert that runs past its time limit gets the app killed and ends this
/// process.
/// </summary>
internal static class OfficeBridge
{
    /// <summary>One Office app per kind, kept open between jobs.</summary>
    private static readonly Dictionary<string, Instance> Instances = new();

    private static void Write(object message) => Console.WriteLine(JsonSerializer.Serialize(message));

    /// <summary>
    /// Writes "ready" before reading the first line, then handles one request at a time until
    /// standard input closes, returning 0.
    /// </summary>
    public static int Serve() => RunSta(() =>
    {
        Write(new { status = "ready" });

        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        try
        {
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                // Declared outside the try so the catch can report the id; it stays null when the
                // line is not valid JSON, and the failure then carries a null id.
                Request? req = null;
                try
                {
                    // Case-insensitive so lower-case keys such as "timeoutMs" still bind.
                    req = JsonSerializer.Deserialize<Request>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (req?.Id == null || req.Input == null || req.Output == null || req.Kind == null)
                        throw new ArgumentException("Bad request.");
                    Convert(req);
                    Write(new { status = "converted", id = req.Id });
                }
                catch (Exception ex)
                {
                    Write(new { status = "failed", id = req?.Id, why = Describe(ex) });
                    // A convert that threw may have left its app holding a document.
                    if (req?.Kind != null) Drop(req.Kind, quit: true);
                }
            }
        }
        finally
        {
            // Copied with ToList because Drop removes entries, and removing while enumerating Keys
            // would throw.
            foreach (var kind in Instances.Keys.ToList())
                Drop(kind, quit: true);
        }
        return 0;
    });

    private sealed class Request
    {
        public string? Id { get; set; }
        public string? Kind { get; set; }
        public string? Input { get; set; }
        public string? Output { get; set; }
        public int TimeoutMs { get; set; }
    }

    private sealed class Instance
    {
        public dynamic? App;

        /// <summary>The process this app started, or null if one already ran.</summary>
        public int? Pid;

        /// <summary>Puts back the settings that LockDown changed.</summary>
        public readonly List<Action> Restore = new();
    }

    private static string Describe(Exception ex)
    {
        // Calls made through dynamic can arrive wrapped in TargetInvocationException; the inner
        // message is the useful one.
        Exception inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
        // Long messages are cut to their first 300 characters, so a 1,000-character message is
        // reported as 300.
        return inner.Message.Length > 300 ? inner.Message[..300] : inner.Message;
    }

    private static void Convert(Request req)
    {
        string input = Path.GetFullPath(req.Input!);
        string output = Path.GetFullPath(req.Output!);
        if (!File.Exists(input)) throw new FileNotFoundException("The file to convert is missing.");
        // The old output is deleted first, so the size check at the end cannot pass on a PDF left
        // by an earlier job.
        if (File.Exists(output)) File.Delete(output);

        Instance inst = Get(req.Kind!);
        // Zero or negative means the 90,000 ms default, which is 90 s.
        int timeout = req.TimeoutMs > 0 ? req.TimeoutMs : 90000;
        // Not disposed: the time-limit thread may first wait on it after this method has returned.
        var done = new ManualResetEventSlim(false);
        new Thread(() =>
        {
            // Returns at once when done is set, which the finally below does whether the convert
            // succeeds or throws.
            if (done.Wait(timeout)) return;
            // The job thread is stuck inside Office: kill the app and end
            // this process.
            Write(new { status = "failed", id = req.Id, why = $"Office did not finish in {timeout / 1000} s" });
            // With no known pid, nothing is killed and the process still exits; kill errors are
            // ignored because exit follows anyway.
            if (inst.Pid is int pid) try { Process.GetProcessById(pid).Kill(entireProcessTree: true); } catch { }
            // Exit code 3 marks a timeout, apart from 0 for a normal end and 1 from RunSta.
            Environment.Exit(3);
        })
        { IsBackground = true }.Start();

        try
        {
            switch (req.Kind)
            {
                case "word": ConvertWord(inst.App!, input, output); break;
                case "excel": ConvertExcel(inst.App!, input, output); break;
                case "powerpoint": ConvertPowerPoint(inst.App!, input, output); break;
                default: throw new ArgumentException("Unknown Office app.");
            }
        }
        finally { done.Set(); }

        // Office can return without writing a file, so an empty or absent PDF counts as a failure.
        if (!File.Exists(output) || new FileInfo(output).Length == 0)
            throw new IOException("Office made no PDF.");
    }

    // --- Word ----------------------------------------------------------------

    private static void ConvertWord(dynamic app, string input, string output)
    {
        dynamic? doc = null;
        try
        {
            doc = app.Documents.Open(FileName: input, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false,
                PasswordDocument: "\u0001ekcopy", WritePasswordDocument: "\u0001ekcopy", Revert: false, Visible: false,
                OpenAndRepair: false, NoEncodingDialog: true);
            // 17 = PDF
            doc.ExportAsFixedFormat(OutputFileName: output, ExportFormat: 17, OpenAfterExport: false,
                OptimizeFor: 0, Range: 0, Item: 0, IncludeDocProps: false, KeepIRM: true,
                CreateBookmarks: 0, DocStructureTags: false, BitmapMissingFonts: true, UseISO19005_1: false);
        }
        finally
        {
            // The document is closed without saving.
            if (doc != null)
            {
                // Each step is wrapped separately so a failing Close still lets the release run; 0
                // closes without saving.
                try { doc.Close(SaveChanges: 0); } catch { }
                try { Marshal.FinalReleaseComObject(doc); } catch { }
            }
        }
    }

    // --- Excel ---------------------------------------------------------------

    private static void ConvertExcel(dynamic app, string input, string output)
    {
        dynamic? book = null;
        try
        {
            book = app.Workbooks.Open(Filename: input, UpdateLinks: 0, ReadOnly: true,
                Password: "\u0001ekcopy", WriteResPassword: "\u0001ekcopy", IgnoreReadOnlyRecommended: true,
                Notify: false, AddToMru: false, Local: true);
            // Type 0 = PDF
            book.ExportAsFixedFormat(Type: 0, Filename: output, Quality: 0,
                IncludeDocProperties: false, IgnorePrintAreas: false, OpenAfterPublish: false);
        }
        finally
        {
            if (book != null)
            {
                // false closes the workbook without saving.
                try { book.Close(false); } catch { }
                try { Marshal.FinalReleaseComObject(book); } catch { }
            }
        }
    }

    // --- PowerPoint ----------------------------------------------------------

    private static void ConvertPowerPoint(dynamic app, string input, string output)
    {
        dynamic? presentation = null;
        try
        {
            // Read-only, without a window.
            presentation = app.Presentations.Open(input, -1, 0, 0);
            // 32 = PDF
            presentation.SaveAs(output, 32);
        }
        finally
        {
            if (presentation != null)
            {
                try { presentation.Close(); } catch { }
                try { Marshal.FinalReleaseComObject(presentation); } catch { }
            }
        }
    }

    // --- apps and their lockdowns ---------------------------------------------

    private static readonly string[] ProcessNames = { "WINWORD", "EXCEL", "POWERPNT" };

    private static Instance Get(string kind)
    {
        if (Instances.TryGetValue(kind, out var existing))
        {
            try
            {
                // Reading Name checks that the app still answers; if it throws, the dead app is
                // forgotten without quitting and a new one is started.
                _ = existing.App!.Name;
                return existing;
            }
            catch
            {
                Drop(kind, quit: false);
            }
        }

        string progId = kind switch
        {
            "word" => "Word.Application",
            "excel" => "Excel.Application",
            "powerpoint" => "PowerPoint.Application",
            _ => throw new ArgumentException("Unknown Office app.")
        };
        string procName = kind switch { "word" => "WINWORD", "excel" => "EXCEL", _ => "POWERPNT" };

        Type? type = Type.GetTypeFromProgID(progId)
            ?? throw new InvalidOperationException(progId + " is not installed.");
        // Process ids are compared before and after starting. Exactly one new id is taken as this
        // app's; none or several leave Pid null, so the app is never killed or quit here.
        HashSet<int> before = Pids(procName);
        dynamic app = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException(progId + " did not start.");
        List<int> fresh = Pids(procName).Except(before).ToList();
        var inst = new Instance { App = app, Pid = fresh.Count == 1 ? fresh[0] : null };
        LockDown(kind, inst);
        Instances[kind] = inst;
        return inst;
    }

    private static HashSet<int> Pids(string name)
    {
        // If processes cannot be listed, an empty set is used, which leaves Pid null.
        try { return Process.GetProcessesByName(name).Select(p => p.Id).ToHashSet(); }
        catch { return new HashSet<int>(); }
    }

    /// <summary>
    /// Switches off macros, alerts, the window and screen updates, and for
    /// Excel also link prompts, events and user input. Word's options that
    /// update links and fields or ask before converting, printing with markup
    /// and saving properties are remembered and put back when the app quits.
    /// </summary>
    private static void LockDown(string kind, Instance inst)
    {
        dynamic app = inst.App!;
        Try(() => app.AutomationSecurity = 3); // 3 = force-disable macros
        switch (kind)
        {
            case "word":
                Try(() => app.Visible = false);
                Try(() => app.DisplayAlerts = 0);
                Try(() => app.ScreenUpdating = false);
                dynamic opts = app.Options;
                Remember(inst, "UpdateLinksAtOpen",
                    () => opts.UpdateLinksAtOpen, v => opts.UpdateLinksAtOpen = v, false);
                Remember(inst, "UpdateLinksAtPrint",
                    () => opts.UpdateLinksAtPrint, v => opts.UpdateLinksAtPrint = v, false);
                Remember(inst, "UpdateFieldsAtPrint",
                    () => opts.UpdateFieldsAtPrint, v => opts.UpdateFieldsAtPrint = v, false);
                Remember(inst, "ConfirmConversions",
                    () => opts.ConfirmConversions, v => opts.ConfirmConversions = v, false);
                Remember(inst, "WarnBeforeSavingPrintingSendingMarkup",
                    () => opts.WarnBeforeSavingPrintingSendingMarkup, v => opts.WarnBeforeSavingPrintingSendingMarkup = v, false);
                Remember(inst, "SavePropertiesPrompt",
                    () => opts.SavePropertiesPrompt, v => opts.SavePropertiesPrompt = v, false);
                break;
            case "excel":
                Try(() => app.Visible = false);
                Try(() => app.DisplayAlerts = false);
                Try(() => app.AskToUpdateLinks = false);
                Try(() => app.EnableEvents = false);
                Try(() => app.ScreenUpdating = false);
                Try(() => app.Interactive = false);
                break;
            case "powerpoint":
                // PowerPoint's alert level 1 means no alerts; Word uses 0 and Excel false for the
                // same switch.
                Try(() => app.DisplayAlerts = 1);
                break;
        }
    }

    private static void Try(Action a)
    {
        try { a(); } catch { }
    }

    private static void Remember(Instance inst, string name, Func<dynamic> get, Action<object> set, bool value)
    {
        try
        {
            // A value that is not a bool throws here, and that option is then neither changed nor
            // put back.
            bool old = (bool)get();
            set(value);
            // The undo is added only after the new value was set, and it holds the value read
            // before.
            inst.Restore.Add(() => set(old));
        }
        catch { }
    }

    /// <summary>
    /// Forgets the app of this kind. When asked to quit and the app was
    /// started here, its settings are put back and it quits; the COM object
    /// is released either way.
    /// </summary>
    private static void Drop(string kind, bool quit)
    {
        if (!Instances.TryGetValue(kind, out var inst)) return;
        // Removed before quitting so a failed Quit cannot leave a stale entry behind.
        Instances.Remove(kind);
        // Only an app started here is quit; one that was already running is left open.
        if (quit && inst.Pid != null)
        {
            // Settings are put back while the app is still running, before Quit.
            foreach (var undo in inst.Restore) Try(undo);
            // Word quits without saving any document still open.
            Try(() =>
            {
                if (kind == "word") inst.App!.Quit(SaveChanges: 0);
                else inst.App!.Quit();
            });
        }
        Try(() => Marshal.FinalReleaseComObject(inst.App!));
    }

    // --- STA -----------------------------------------------------------------

    /// <summary>COM must see an STA thread; the main thread is MTA.</summary>
    public static int RunSta(Func<int> work)
    {
        // Stays 1 if work throws.
        int code = 1;
        var t = new Thread(() =>
        {
            try { code = work(); }
            catch (Exception ex) { Write(new { status = "error", why = Describe(ex) }); code = 1; }
        });
        // The apartment state must be set before Start.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return code;
    }
}
