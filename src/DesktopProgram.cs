/*
 * Routes command-line flags to one of several modes. Self-test, status and setup-check print
 * results and exit, and a font mode installs fonts only. Otherwise the program installs itself and
 * runs as the tray bridge. A copy running anywhere other than InstalledPath copies itself there
 * under the setup mutex, stopping an older helper first, then relaunches the installed copy with
 * --setup and exits. The installed copy registers fonts, link protocols and the add-in, decides
 * whether to open a starter deck, and hosts BridgeContext only if it wins the bridge mutex. The
 * two named mutexes keep setups from overlapping and keep one bridge per session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class DesktopProgram {
    internal const String AppVersion = "0.5.3";
    const String Website = "https://website.example/";
    /// <summary>
    /// The Local\ prefix puts the mutex in the current session's namespace, so each logged-on user
    /// gets their own bridge.
    /// </summary>
    const String BridgeMutex = @"Local\ProcessBuilderClipboardBridge";
    const String SetupMutex = @"Local\ProcessStudioSetup";

    /// <summary>
    /// Matches whole arguments exactly and case-sensitively, so "--Quiet" or "--quiet=1" does not
    /// count.
    /// </summary>
    static Boolean Flag(String[] args, String value) {
        return Array.IndexOf(args, value) >= 0;
    }

    static String InstalledPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProcessStudio", "ProcessStudioClipboard.exe");
    }

    /// <summary>
    /// GetFullPath resolves relative segments before the case-insensitive compare. An invalid path
    /// throws here, and Main's catch reports it.
    /// </summary>
    static Boolean SamePath(String left, String right) {
        return String.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }

    static Boolean InstallAction(String[] args) {
        if (Flag(args, "--install-addin")) return true;
        foreach (String argument in args) {
            Uri uri;
            if (Uri.TryCreate(argument, UriKind.Absolute, out uri) && (uri.Scheme == "processstudio" || uri.Scheme == "processbuilder") &&
                (uri.Host == "install-addin" || uri.AbsolutePath.Trim('/') == "install-addin")) return true;
        }
        return false;
    }

    /// <summary>
    /// Writes exactly one line of JSON to standard output, using the property names of the object
    /// passed in.
    /// </summary>
    static void Output(Object result) {
        Console.WriteLine(new JavaScriptSerializer().Serialize(result));
    }

    /// <summary>
    /// Reads the whole embedded resource into memory. A missing name throws rather than returning
    /// null.
    /// </summary>
    static Byte[] ResourceBytes(String name) {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream input = assembly.GetManifestResourceStream(name)) {
            if (input == null) throw new InvalidOperationException("설치 리소스가 없습니다: " + name);
            using (MemoryStream memory = new MemoryStream()) {
                input.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    static String ManifestXml() {
        // The strict decoder throws on malformed UTF-8. TrimStart strips a byte-order mark that
        // GetString leaves in the text.
        return new UTF8Encoding(false, true).GetString(ResourceBytes("ProcessStudio-addin.xml")).TrimStart('\uFEFF');
    }

    [STAThread]
    static int Main(string[] args) {
        Boolean quiet = Flag(args, "--quiet");
        Boolean probe = Flag(args, "--probe");
        try {
            int testIndex = Array.IndexOf(args, "--self-test");
            if (testIndex >= 0) {
                // Self-test needs a path right after the flag. It runs before any install step, so
                // it never touches the profile.
                if (testIndex + 1 >= args.Length) throw new ArgumentException("검증할 PPTX 경로가 필요합니다.");
                Console.WriteLine(ProcessStudioNative.SelfTest(args[testIndex + 1]));
                return 0;
            }
            if (Flag(args, "--status")) {
                Output(new { ok = true, appVersion = AppVersion, addin = ProcessStudioPowerPointAddin.GetStatus() });
                return 0;
            }
            if (Flag(args, "--check-setup")) {
                String manifest = ManifestXml();
                ProcessStudioPowerPointAddin.ManifestInfo manifestInfo = ProcessStudioPowerPointAddin.ValidateManifest(manifest);
                Byte[] starter = ProcessStudioPowerPointAddin.BuildStarterPresentation(ResourceBytes("ProcessStudio-Starter.pptx"), manifest);
                Output(new { ok = true, appVersion = AppVersion, manifestVersion = manifestInfo.version, sourceLocation = manifestInfo.sourceLocation, starterBytes = starter.Length });
                return 0;
            }
            if (Flag(args, "--install-fonts")) {
                InstallFonts();
                return 0;
            }

            String current = Assembly.GetExecutingAssembly().Location;
            String installed = InstalledPath();
            Boolean installAction = InstallAction(args);
            Boolean setup = Flag(args, "--setup");
            // Probe mode skips the copy and relaunch, so the program runs in place from wherever
            // it was started.
            if (!probe && !SamePath(current, installed)) {
                InstallDownloadedCopy(current, installed);
                // Only --quiet and --no-open are forwarded. An install-addin URI is not forwarded,
                // because --setup already takes the child through the same RunSetup path.
                String arguments = "--setup" + (quiet ? " --quiet" : "") + (Flag(args, "--no-open") ? " --no-open" : "");
                ProcessStartInfo child = new ProcessStartInfo(installed, arguments) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                Process.Start(child);
                return 0;
            }

            // Stays null unless setup ran and StarterToOpen chose a deck, meaning opening was
            // requested and no restart is needed.
            String pendingStarter = null;
            if (!probe && (setup || installAction)) {
                ProcessStudioPowerPointAddin.RegistrationResult registrationResult = RunSetup(installed);
                pendingStarter = StarterToOpen(registrationResult, !Flag(args, "--no-open"), quiet);
                Output(new { ok = true, appVersion = AppVersion, addin = registrationResult });
            }
            // Runs before the bridge mutex check, so even an instance that exits early has
            // switched to the install directory.
            PrepareServiceWorkingDirectory(probe, installed);

            Boolean createdNew;
            using (Mutex mutex = new Mutex(false, BridgeMutex, out createdNew)) {
                Boolean acquired;
                // A zero timeout never blocks. An abandoned mutex still transfers ownership to
                // this thread, so it counts as acquired.
                try { acquired = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                // Another bridge already owns the mutex. This instance still opens the pending
                // deck so the request is not lost, then exits.
                if (!acquired) {
                    if (pendingStarter != null) OpenStarter(pendingStarter);
                    return 0;
                }
                try {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (BridgeContext context = new BridgeContext(!probe, quiet)) {
                        // The deck is handed to the context instead of being opened here, so the
                        // running bridge owns that step.
                        if (pendingStarter != null) context.QueueStarter(pendingStarter);
                        Application.Run(context);
                    }
                    return 0;
                }
                finally {
                    // ReleaseMutex throws ApplicationException when this thread does not own the
                    // mutex. That case is ignored so it cannot mask the real result.
                    try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
                }
            }
        }
        catch (Exception exception) {
            // Console-oriented modes report errors on stderr. Interactive runs show a message box
            // instead. Either way the exit code is 1.
            if (quiet || probe || Flag(args, "--self-test") || Flag(args, "--status") || Flag(args, "--check-setup")) {
                Console.Error.WriteLine(exception.Message);
            }
            else {
                MessageBox.Show(exception.Message, "Process Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return 1;
        }
    }

    static void PrepareServiceWorkingDirectory(Boolean probe, String installed) {
        if (!probe) Directory.SetCurrentDirectory(Path.GetDirectoryName(installed));
    }

    /// <summary>
    /// Waits up to 20 seconds. An abandoned wait counts as success because ownership still passes
    /// to the caller.
    /// </summary>
    static Boolean WaitForSetup(Mutex mutex) {
        try { return mutex.WaitOne(20000); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Runs fonts, protocol and add-in registration under the shared setup mutex, so they never
    /// interleave with another setup or a self-copy. The finally releases the mutex even when a
    /// step throws.
    /// </summary>
    static ProcessStudioPowerPointAddin.RegistrationResult RunSetup(String installed) {
        Boolean ignored;
        using (Mutex setupMutex = new Mutex(false, SetupMutex, out ignored)) {
            if (!WaitForSetup(setupMutex)) throw new InvalidOperationException("다른 Process Studio 설치가 진행 중입니다. 잠시 뒤 다시 실행하세요.");
            try {
                InstallFonts();
                RegisterProtocol(installed);
                return ProcessStudioPowerPointAddin.Register(ManifestXml(), ResourceBytes("ProcessStudio-Starter.pptx"));
            }
            finally {
                setupMutex.ReleaseMutex();
            }
        }
    }

    static void InstallDownloadedCopy(String current, String installed) {
        // The bundled manifest is validated before anything on disk changes, so a bad manifest
        // fails without replacing the installed copy.
        ProcessStudioPowerPointAddin.ValidateManifest(ManifestXml());
        String directory = Path.GetDirectoryName(installed);
        Directory.CreateDirectory(directory);
        // The temporary copy sits beside the target, so the later Replace or Move stays within one
        // directory. The GUID keeps concurrent runs from colliding.
        String temporary = installed + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Boolean ignored;
        using (Mutex setupMutex = new Mutex(false, SetupMutex, out ignored)) {
            if (!WaitForSetup(setupMutex)) throw new InvalidOperationException("다른 Process Studio 설치가 진행 중입니다. 잠시 뒤 다시 실행하세요.");
            try {
                File.Copy(current, temporary, true);
                // The older helper must exit before its executable can be overwritten. This call
                // throws rather than replacing a file still in use.
                StopOwnedHelper(installed);
                if (File.Exists(installed)) File.Replace(temporary, installed, null);
                else File.Move(temporary, installed);
            }
            finally {
                // Leftover temp files are removed even on failure, and the mutex release sits in
                // an inner finally so a failed delete cannot leave the mutex held.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                finally { setupMutex.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Returns true only when the local health endpoint answers within about one second with JSON
    /// whose protocol field is 1. Any error, timeout, missing field or other value gives false.
    /// Proxy is set to null so the request goes straight to loopback.
    /// </summary>
    static Boolean HelperIdle() {
        try {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47739/health");
            request.Method = "GET";
            request.Proxy = null;
            request.Timeout = 1000;
            request.ReadWriteTimeout = 1000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream)) {
                Dictionary<String, Object> health = new JavaScriptSerializer().Deserialize<Dictionary<String, Object>>(reader.ReadToEnd());
                return health != null && health.ContainsKey("protocol") && Convert.ToInt32(health["protocol"]) == 1;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Holds a thread id with its start time, so candidates can be sorted by age.
    /// </summary>
    sealed class GuiThread { public UInt32 Id; public DateTime Started; }

    [StructLayout(LayoutKind.Sequential)]
    struct GuiThreadInfo {
        public UInt32 Size, Flags;
        public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public NativeRect CaretRect;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeRect { public Int32 Left, Top, Right, Bottom; }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern int AddFontResourceEx(String path, UInt32 flags, IntPtr reserved);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern IntPtr SendMessageTimeout(IntPtr window, UInt32 message, IntPtr w, IntPtr l,
        UInt32 flags, UInt32 timeout, out IntPtr result);
    [DllImport("user32.dll", SetLastError = true)]
    static extern Boolean PostThreadMessage(UInt32 thread, UInt32 message, IntPtr w, IntPtr l);
    [DllImport("user32.dll", SetLastError = true)]
    static extern Boolean GetGUIThreadInfo(UInt32 thread, ref GuiThreadInfo info);

    /// <summary>
    /// Keeps only threads for which GetGUIThreadInfo succeeds and picks the earliest-started one.
    /// Threads that exit or hide their start time are skipped through the catch. The result is 0
    /// when no thread qualifies.
    /// </summary>
    static UInt32 PrimaryGuiThread(Process process) {
        List<GuiThread> candidates = new List<GuiThread>();
        foreach (ProcessThread thread in process.Threads) {
            try {
                GuiThreadInfo info = new GuiThreadInfo { Size = (UInt32)Marshal.SizeOf(typeof(GuiThreadInfo)) };
                if (GetGUIThreadInfo((UInt32)thread.Id, ref info)) candidates.Add(new GuiThread { Id = (UInt32)thread.Id, Started = thread.StartTime });
            } catch { }
        }
        if (candidates.Count == 0) return 0;
        candidates.Sort((left, right) => left.Started.CompareTo(right.Started));
        return candidates[0].Id;
    }

    /// <summary>
    /// Looks at every other process with this name whose main module is the installed path.
    /// Processes whose module cannot be read are skipped. It polls HelperIdle every 100 ms until
    /// the process exits or reports idle, then posts a message to its primary GUI thread and waits
    /// for exit. All of this shares one 20-second budget.
    /// </summary>
    static void StopOwnedHelper(String installed) {
        Int32 current = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcessesByName("ProcessStudioClipboard")) {
            using (process) {
                if (process.Id == current) continue;
                String path;
                try { path = process.MainModule.FileName; } catch { continue; }
                if (!SamePath(path, installed)) continue;
                Stopwatch wait = Stopwatch.StartNew();
                while (!process.HasExited && !HelperIdle()) {
                    if (wait.ElapsedMilliseconds >= 20000) throw new InvalidOperationException("실행 중인 복사 작업을 확인하지 못했습니다. 트레이에서 Process Studio 도우미를 종료한 뒤 설치 파일을 다시 실행하세요.");
                    Thread.Sleep(100);
                }
                if (process.HasExited) continue;
                UInt32 thread = PrimaryGuiThread(process);
                if (thread == 0 || !PostThreadMessage(thread, 0x0012, IntPtr.Zero, IntPtr.Zero))
                    throw new InvalidOperationException("실행 중인 도우미를 안전하게 종료하지 못했습니다. 트레이에서 종료한 뒤 설치 파일을 다시 실행하세요.");
                // The exit wait gets whatever remains of the budget, but at least 1 ms. For
                // example, if polling took 3,500 ms, WaitForExit gets 16,500 ms. If polling took
                // 20,000 ms or more, it still gets 1 ms.
                Int32 remaining = Math.Max(1, 20000 - (Int32)wait.ElapsedMilliseconds);
                if (!process.WaitForExit(remaining))
                    throw new InvalidOperationException("현재 PowerPoint 작업이 아직 진행 중입니다. 작업 완료 후 트레이에서 도우미를 종료하고 설치를 다시 실행하세요.");
            }
        }
    }

    /// <summary>
    /// Mutates the registration before Main serializes it, so the JSON shows whether opening was
    /// deferred. There are three outcomes: not requested gives null, no restart needed gives
    /// starterPath, and restart needed sets the deferred flag, shows a notice unless quiet, and
    /// returns null.
    /// </summary>
    static String StarterToOpen(ProcessStudioPowerPointAddin.RegistrationResult registration, Boolean requested, Boolean quiet) {
        registration.starterOpenDeferred = false;
        if (!requested) return null;
        if (!registration.needsOfficeRestart) return registration.starterPath;
        registration.starterOpenDeferred = true;
        if (!quiet) MessageBox.Show("Process Studio 추가 기능 등록이 완료됐습니다.\n\n열려 있는 PowerPoint 파일을 저장한 뒤 모든 PowerPoint 창을 직접 종료하세요.\n그다음 웹에서 '설치 후 PowerPoint에서 열기'를 누르거나 설치 파일을 다시 실행하세요.", "Process Studio · PowerPoint 다시 시작", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    /// <summary>
    /// Opens a fresh temp copy with a unique name, so the installed starter is never edited.
    /// Overwrite is false, which is safe because the GUID name is new each time. The shell's file
    /// association picks the app.
    /// </summary>
    internal static void OpenStarter(String installedStarter) {
        String copy = Path.Combine(Path.GetTempPath(), "ProcessStudio-Start-" + Guid.NewGuid().ToString("N") + ".pptx");
        File.Copy(installedStarter, copy, false);
        Process.Start(new ProcessStartInfo(copy) { UseShellExecute = true });
    }

    /// <summary>
    /// Registers both schemes under the current user's Classes key, which needs no elevation. Each
    /// scheme launches the exe with --start and the full link quoted as %1.
    /// </summary>
    static void RegisterProtocol(String exe) {
        foreach (String protocol in new String[] { "processstudio", "processbuilder" }) {
            using (RegistryKey root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + protocol)) {
                root.SetValue("", "URL:Process Studio");
                root.SetValue("URL Protocol", "");
                using (RegistryKey command = root.CreateSubKey(@"shell\open\command")) {
                    command.SetValue("", "\"" + exe + "\" --start \"%1\"");
                }
            }
        }
    }

    /// <summary>
    /// Copies three font weights into the per-user fonts folder only when a file is missing or its
    /// length differs, so a same-length file is never rewritten. Every run rewrites the per-user
    /// registry entries and loads each font into the session. The final broadcast then tells
    /// running windows, waiting at most 1000 ms.
    /// </summary>
    static void InstallFonts() {
        String fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        Directory.CreateDirectory(fonts);
        using (RegistryKey registry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts")) {
            foreach (String name in new String[] { "Regular", "SemiBold", "Bold" }) {
                String resource = "Pretendard-" + name + ".otf";
                String destination = Path.Combine(fonts, resource);
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
                    if (source == null) throw new InvalidOperationException("Font resource is missing.");
                    if (!File.Exists(destination) || new FileInfo(destination).Length != source.Length) {
                        using (FileStream output = File.Create(destination)) source.CopyTo(output);
                    }
                }
                registry.SetValue("Pretendard " + name + " (OpenType)", destination);
                AddFontResourceEx(destination, 0, IntPtr.Zero);
            }
        }
        IntPtr ignored;
        SendMessageTimeout(new IntPtr(0xffff), 0x001d, IntPtr.Zero, IntPtr.Zero, 0x0002, 1000, out ignored);
    }
}
