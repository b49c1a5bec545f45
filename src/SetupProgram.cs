/*
 * Installs, renames and removes a keyboard layout, either as an administrator helper run for the
 * same user who started it or, with no helper argument, through the setup window. Install checks
 * the embedded DLLs and refuses conflicting registrations. It then copies each DLL into System32
 * or SysWOW64, writes the layout key under HKLM, and runs a PowerShell script that adds the input
 * tip to the user's language list. An InstallRecovery object collects undo steps that Rollback
 * runs on failure. Remove takes the tip out of the language list before deleting the registry key
 * and leaves the DLLs on disk. Progress flows through Report, which keeps a high-water percentage
 * and forwards it to a publisher when the command line supplied an operation ID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class SetupProgram {
    internal const string DisplayName = "Yangi Özbek Alifbosi";
    internal const string VersionText = "3.1.11";
    internal const string Id = "A0310443";
    /// <summary>
    /// Must match the $tip literal inside LanguageScript, which is written out separately rather
    /// than built from this constant.
    /// </summary>
    internal const string Tip = "0443:A0310443";
    internal const string Dll = "uzjb31.dll";
    internal const string LayoutKey = @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + Id;
    internal const string Marker = @"Software\RenvolorDordazo\UzbekKeyboard31";
    private static string progressId;
    /// <summary>
    /// High-water mark of reported progress; Report never lets it go down.
    /// </summary>
    private static int progressValue;
    /// <summary>
    /// Stays null unless Main receives a valid operation ID, in which case Report only affects the
    /// log and the final message box.
    /// </summary>
    private static ProgressPublisher publisher;

    internal static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenvolorDordazo", "UzbekKeyboard31");
    internal static string LogFile { get { return Path.Combine(DataDir, "setup.log"); } }

    private static void Report(int percent, string message) {
        // Negative values bypass the clamp so -1 can signal an error; otherwise, for example,
        // Report(22) after Report(35) still publishes 35.
        if (percent >= 0) { progressValue = Math.Max(progressValue, percent); percent = progressValue; }
        if (publisher != null) publisher.Write(percent, message);
    }

    /// <summary>
    /// Appends an ISO-style timestamped line to setup.log in the per-user local data folder,
    /// creating the folder first; in an elevated process it returns before touching the file.
    /// </summary>
    internal static void Log(string text) {
        // Never grant the limited invoking user control over privileged state or a file readable by it.
        if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return;
        Directory.CreateDirectory(DataDir);
        File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " " + text + Environment.NewLine, Encoding.UTF8);
    }

    /// <summary>
    /// Reads a whole manifest resource of this assembly into memory; an absent resource gives an
    /// InvalidDataException instead of a null stream.
    /// </summary>
    internal static byte[] Resource(string name) {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            if (s == null) throw new InvalidDataException("Missing payload " + name);
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
    }
    internal static string Hash(byte[] b) {
        // Produces the SHA-256 digest as 64 uppercase hex characters with the dashes stripped, so
        // two files are compared by string equality.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
    }
    internal static bool OwnKey(RegistryKey key) {
        // A missing key or missing values count as not owned, because absent values default to an
        // empty string that matches neither expected value.
        return key != null && (string)key.GetValue("Layout File", "") == Dll
            && (string)key.GetValue("Layout Id", "") == "0E31";
    }
    internal static string InstalledName() {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LayoutKey)) {
            // Returns null when the key is absent and an empty string when the key exists without
            // a Layout Text value.
            return key == null ? null : (string)key.GetValue("Layout Text", "");
        }
    }
    internal static bool Installed() {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LayoutKey)) return OwnKey(key);
    }

    /// <summary>
    /// Rewrites only the display text of an existing owned registration and throws if the key is
    /// missing or belongs to something else.
    /// </summary>
    private static void RenameInstalled() {
        Report(70, "Klaviatura nomi yangilanmoqda…");
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LayoutKey, true)) {
            if (!OwnKey(key)) throw new InvalidOperationException("O‘rnatilgan v3.1 klaviaturasi topilmadi.");
            // The earlier text is saved only the first time, so repeated renames keep the name
            // that existed before the first rename.
            if (key.GetValue("Previous Layout Text") == null)
                key.SetValue("Previous Layout Text", key.GetValue("Layout Text", ""), RegistryValueKind.String);
            key.SetValue("Layout Text", DisplayName, RegistryValueKind.String);
            // Passing false means an absent value is not an error.
            key.DeleteValue("Layout Display Name", false);
            // Re-reads the value after writing, so a write that did not stick surfaces as an
            // IOException.
            if ((string)key.GetValue("Layout Text") != DisplayName) throw new IOException("Nomni yangilash yakunlanmadi.");
        }
        Log("Display name updated: " + DisplayName);
    }

    /// <summary>
    /// Runs LayoutInspector.Verify over both embedded payloads and joins the results one per line;
    /// any exception propagates, which Main's self-test mode turns into exit code 1.
    /// </summary>
    internal static string SelfTest() {
        StringBuilder report = new StringBuilder();
        foreach (string arch in new[] { "amd64", "wow64" })
            report.AppendLine(new LayoutInspector(Resource(arch)).Verify());
        return report.ToString();
    }

    // Language-list changes use documented International module commands in an isolated
    // child process, rather than editing Preload or forcing immediate profile mutation.
    private static string RunLanguageScript(string script) {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string powershell = Path.Combine(windows, @"System32\WindowsPowerShell\v1.0\powershell.exe");
        ProcessStartInfo info = new ProcessStartInfo(powershell,
            "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        info.UseShellExecute = false; info.CreateNoWindow = true;
        info.RedirectStandardOutput = true; info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8;
        // Discard inherited PowerShell module/profile and current-directory environment.
        // The isolated child process then repeats the script's explicit manifest-only policy.
        info.EnvironmentVariables["PSModulePath"] = Path.Combine(Path.GetDirectoryName(powershell), "Modules");
        info.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        using (Process p = new Process()) {
            p.StartInfo = info;
            StringBuilder output = new StringBuilder(), errors = new StringBuilder();
            // Both streams are read asynchronously so a full output or error pipe cannot block the
            // child while this process waits for exit.
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) output.AppendLine(e.Data); };
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) errors.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(45000)) {
                try { p.Kill(); p.WaitForExit(); } catch { }
                throw new TimeoutException("Windows til sozlamalari 45 soniyada javob bermadi. Olib tashlash tugmasi orqali tozalang.");
            }
            // The second, untimed wait lets the asynchronous readers finish delivering buffered
            // lines before output and errors are read.
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("Windows til sozlamalari: " + errors);
            return output.ToString();
        }
    }
    /// <summary>
    /// Builds one script with three parts: a shared prologue that loads modules by manifest path,
    /// records the marker state and deep-copies the language list; an install or removal body; and
    /// a catch block that restores the saved list and marker.
    /// </summary>
    private static string LanguageScript(bool install) {
        string prologue = @"
$ErrorActionPreference='Stop'
# TRUSTED_MODULES_BEGIN
$PSModuleAutoLoadingPreference='None'
$env:PSModulePath=[IO.Path]::Combine($PSHOME,'Modules')
foreach($moduleName in @('Microsoft.PowerShell.Management','Microsoft.PowerShell.Utility','International')) {
 $manifest=[IO.Path]::Combine($env:PSModulePath,$moduleName,$moduleName+'.psd1')
 Microsoft.PowerShell.Core\Import-Module -Name $manifest -ErrorAction Stop
}
# TRUSTED_MODULES_END
[Console]::OutputEncoding=[Text.Encoding]::UTF8
$tip='0443:A0310443'
$marker='HKCU:\Software\RenvolorDordazo\UzbekKeyboard31'
$markerExisted=Test-Path $marker
$savedCreated=$null
if($markerExisted){$savedCreated=(Get-ItemProperty $marker -ErrorAction SilentlyContinue).AddedLanguage}
$list=Get-WinUserLanguageList
# Deep-copy values before mutating the live language list. No user-writable rollback file.
$saved=@($list | ForEach-Object {[pscustomobject]@{LanguageTag=[string]$_.LanguageTag;InputMethodTips=@($_.InputMethodTips | ForEach-Object {[string]$_});Handwriting=[bool]$_.Handwriting;Spellchecking=[bool]$_.Spellchecking}})
try {
";

        // The install body adds the Uzbek Latin language only when absent, clearing its default
        // tips so the new tip is its only input. The AddedLanguage flag is written only in that
        // case, and an existing flag is left untouched when the language already existed.
        string body = install
            ? @"
 $lang=$list | Where-Object LanguageTag -eq 'uz-Latn-UZ' | Select-Object -First 1
 $created=$false
 if(-not $lang){$list.Add('uz-Latn-UZ');$lang=$list | Where-Object LanguageTag -eq 'uz-Latn-UZ' | Select-Object -First 1;$lang.InputMethodTips.Clear();$created=$true}
 if(-not $lang.InputMethodTips.Contains($tip)){$lang.InputMethodTips.Add($tip)}
 Set-WinUserLanguageList $list -Force
 $check=Get-WinUserLanguageList
 if(-not (@($check | ForEach-Object {$_.InputMethodTips}) -contains $tip)){throw 'Yangi klaviatura til sozlamalariga kiritilmadi.'}
 if(-not (Test-Path $marker)){New-Item $marker -Force | Out-Null}
 if($created){New-ItemProperty $marker -Name AddedLanguage -Value 1 -PropertyType DWord -Force | Out-Null}
"
            : @"
 $created=0
 if(Test-Path $marker){$created=(Get-ItemProperty $marker -ErrorAction SilentlyContinue).AddedLanguage}
 foreach($lang in @($list)) {
  if($lang.InputMethodTips.Contains($tip)) {
   [void]$lang.InputMethodTips.Remove($tip)
   if($lang.InputMethodTips.Count -eq 0) {
    if($created -eq 1 -and $list.Count -gt 1){[void]$list.Remove($lang)}
    else{$lang.InputMethodTips.Add('0443:00000409')}
   }
  }
 }
 Set-WinUserLanguageList $list -Force
 $check=Get-WinUserLanguageList
 if(@($check | ForEach-Object {$_.InputMethodTips}) -contains $tip){throw 'Klaviatura til sozlamalaridan olinmadi.'}
 if(Test-Path $marker){Remove-Item -LiteralPath $marker -Force}
";
        // Restoration rebuilds every entry from the saved copy, because the live list objects may
        // already have been mutated. New-WinUserLanguageList needs a tag, so the list is seeded
        // with the first saved tag and then emptied. A failed restore throws one message carrying
        // both the rollback error and the original error; otherwise the original failure is
        // rethrown.
        return prologue + body + @"
} catch {
 $failure=$_
 try {
  $restore=New-WinUserLanguageList $saved[0].LanguageTag
  $restore.Clear()
  foreach($entry in $saved){$one=New-WinUserLanguageList $entry.LanguageTag;$item=$one[0];$item.InputMethodTips.Clear();foreach($inputTip in $entry.InputMethodTips){$item.InputMethodTips.Add([string]$inputTip)};$item.Handwriting=$entry.Handwriting;$item.Spellchecking=$entry.Spellchecking;$restore.Add($item)}
  Set-WinUserLanguageList $restore -Force
  if($markerExisted){
   if(-not (Test-Path $marker)){New-Item $marker -Force | Out-Null}
   if($null -eq $savedCreated){Remove-ItemProperty $marker -Name AddedLanguage -ErrorAction SilentlyContinue}
   else{New-ItemProperty $marker -Name AddedLanguage -Value $savedCreated -PropertyType DWord -Force | Out-Null}
  }elseif(Test-Path $marker){Remove-Item -LiteralPath $marker -Force}
 } catch {throw ('ROLLBACK_FAILED: '+$_.Exception.Message+'; Original: '+$failure.Exception.Message)}
 throw $failure
}
";
    }

    private static void CheckPlatform() {
        NativePlatform.RequireAmd64();
    }

    /// <summary>
    /// The order matters. Platform and payload checks come first, then conflict checks, and only
    /// then any writes, so a refusal leaves the disk and registry unchanged.
    /// </summary>
    private static void Install() {
        Report(12, "Klaviatura fayllari tekshirilmoqda…");
        CheckPlatform();
        Log("Install start");
        Log(SelfTest());
        Report(22, "Mavjud klaviatura sozlamalari tekshirilmoqda…");
        // An older layout at the other identifier whose file name starts with uznew blocks
        // installation until it is removed and Windows restarts.
        using (RegistryKey old = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\A0000443"))
            if (old != null && ((string)old.GetValue("Layout File", "")).StartsWith("uznew", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Eski v2/v3 klaviaturasini avval o‘chirib, Windows’ni qayta yuklang.");
        bool replaceOwn; using (RegistryKey own = Registry.LocalMachine.OpenSubKey(LayoutKey)) {
            // An existing key at this identifier must be owned by this installer; otherwise
            // installation stops before any write.
            replaceOwn = own != null; if (replaceOwn && !OwnKey(own)) throw new InvalidOperationException("Klaviatura identifikatori boshqa dasturga tegishli.");
        }
        if (replaceOwn) {
            // Same release: only the display name is rewritten and the language list refreshed.
            string windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            bool sameReleaseRename = true;
            // Both DLLs must already be on disk with hashes equal to the embedded payloads; a
            // single missing or different file sends installation down the full copy path.
            foreach (string arch in new[] { "amd64", "wow64" }) {
                string path = Path.Combine(windowsFolder, arch == "amd64" ? @"System32" : @"SysWOW64", Dll);
                if (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != Hash(Resource(arch))) sameReleaseRename = false;
            }
            // In the rename path no files or new registry keys are written, so no recovery object
            // is created for it.
            if (sameReleaseRename) {
                RenameInstalled();
                Report(80, "Til sozlamalari qayta tiklanmoqda…");
                Log(RunLanguageScript(LanguageScript(true)));
                Report(95, "Yangilanish natijasi tekshirilmoqda…");
                return;
            }
        }
        // Scans every other layout for the same Layout Id, compared case-insensitively, so two
        // layouts never share that identifier.
        using (RegistryKey layouts = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts"))
        foreach (string subName in layouts.GetSubKeyNames()) {
            if (subName == Id) continue;
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + subName))
                if (subKey != null && string.Equals((string)subKey.GetValue("Layout Id", ""), "0E31", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Layout Id 0E31 boshqa klaviaturada ishlatilmoqda.");
        }
        var recovery = new InstallRecovery(replaceOwn);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        try {
            foreach (string arch in new[] { "amd64", "wow64" }) {
                Report(arch == "amd64" ? 35 : 52, arch == "amd64" ? "64-bit klaviatura fayli tayyorlanmoqda…" : "32-bit klaviatura fayli tayyorlanmoqda…");
                string path = Path.Combine(windows, arch == "amd64" ? @"System32" : @"SysWOW64", Dll);
                byte[] payload = Resource(arch);
                if (File.Exists(path)) {
                    // An existing file with the same hash is reused without registering an undo
                    // step, so rollback never deletes a DLL this run did not create.
                    if (Hash(File.ReadAllBytes(path)) != Hash(payload)) throw new IOException("DLL nomi band. Mavjud fayl o‘zgartirilmadi: " + path);
                } else {
                    // CreateNew makes a file that appears between the existence check and this
                    // call fail instead of being overwritten.
                    using (FileStream s = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                        // The delete action is registered before writing, so a partially written
                        // file is also removed on rollback.
                        recovery.Add(delegate { File.Delete(path); });
                        s.Write(payload, 0, payload.Length);
                    }
                }
            }
            Report(68, "Klaviatura Windows ro‘yxatiga kiritilmoqda…");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(LayoutKey)) {
                // The registration is undone only when this run created the key; a replaced owned
                // key is kept on failure.
                if (!replaceOwn) recovery.Add(RemoveCreatedRegistration);
                k.SetValue("Layout File", Dll); k.SetValue("Layout Text", DisplayName); k.SetValue("Layout Id", "0E31");
            }
            Report(80, "Til sozlamalariga klaviatura qo‘shilmoqda…");
            recovery.LanguageMayReferenceFiles();
            Log(RunLanguageScript(LanguageScript(true)));
            Report(95, "O‘rnatish natijasi tekshirilmoqda…");
            // Re-checks ownership of the registry key after the language script, so a key changed
            // meanwhile still counts as a failure.
            if (!Installed()) throw new IOException("Klaviatura qaydi topilmadi.");
            Log("Install complete. Sign out required; no activation performed.");
        } catch (Exception ex) {
            Report(progressValue, "Xatolik. O‘zgarishlar qaytarilmoqda…");
            bool clean;
            // Rollback has three outcomes: an exception is wrapped with a message saying the files
            // were kept, false reports that the language settings were not confirmed, and true
            // rethrows the original error with its stack intact.
            try { clean = recovery.Rollback(); }
            catch (Exception rollbackError) {
                throw new InvalidOperationException(
                    "O‘rnatish yakunlanmadi; xavfsiz tiklash uchun mavjud klaviatura fayllari saqlandi. " + rollbackError.Message,
                    rollbackError);
            }
            if (!clean)
                throw new InvalidOperationException(
                    "Til sozlamalari to‘liq tasdiqlanmadi. Klaviatura fayllari va qaydi saqlandi. Qayta sozlash yoki Olib tashlash orqali yakunlang. Tafsilot: " + ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Deletes the layout key only when it is absent, holds empty values or still matches this
    /// layout, and has no subkeys; any other content makes it throw instead of deleting.
    /// </summary>
    private static void RemoveCreatedRegistration() {
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(LayoutKey)) {
            if (k == null) return;
            string file = (string)k.GetValue("Layout File", ""), id = (string)k.GetValue("Layout Id", "");
            if ((file != "" && file != Dll) || (id != "" && id != "0E31") || k.SubKeyCount != 0)
                throw new InvalidOperationException("O‘zgargan klaviatura qaydi avtomatik o‘chirilmadi.");
        }
        // The reading handle is disposed by the using block before the delete, and false makes a
        // key that is already gone not an error.
        Registry.LocalMachine.DeleteSubKey(LayoutKey, false);
    }

    private static void Remove() {
        Report(15, "Klaviatura qaydi tekshirilmoqda…");
        CheckPlatform();
        Log("Uninstall start");
        // A missing key is allowed, so the language cleanup still runs after a partial install;
        // only a foreign key stops removal.
        using (RegistryKey current = Registry.LocalMachine.OpenSubKey(LayoutKey))
            if (current != null && !OwnKey(current)) throw new InvalidOperationException("Bu klaviatura qaydi boshqa dasturga tegishli.");
        Report(35, "Klaviatura til sozlamalaridan olib tashlanmoqda…");
        Log(RunLanguageScript(LanguageScript(false)));
        Report(80, "Klaviaturaning Windows qaydi o‘chirilmoqda…");
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(LayoutKey))
            if (OwnKey(k)) { k.Close(); Registry.LocalMachine.DeleteSubKey(LayoutKey, false); }
        Report(95, "Olib tashlash natijasi tekshirilmoqda…");
        if (Installed()) throw new IOException("Klaviatura qaydi saqlanib qoldi.");
        Log("Uninstall complete. DLLs retained on disk; no registration. Sign out required.");
    }

    [STAThread]
    public static int Main(string[] args) {
        // Self-test mode exits with 0 on success, 1 on any failure and 2 when extra arguments
        // follow the flag.
        if (args.Length > 0 && args[0] == "--self-test") {
            if (args.Length != 1) return 2;
            try { SelfTest(); return 0; } catch (Exception) { return 1; }
        }
        bool hasHelper = args.Length > 0 && (args[0] == "--install" || args[0] == "--uninstall" || args[0] == "--rename");
        if (hasHelper) {
            try {
                // The second argument must be the current user's SID, which ties the elevated
                // helper to the account whose language list the script edits.
                if ((args.Length != 2 && args.Length != 3) || args[1] != WindowsIdentity.GetCurrent().User.Value)
                    throw new InvalidOperationException("O‘rnatishni shu Windows foydalanuvchisi hisobida bajaring.");
                if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("Administrator ruxsati kerak.");
                if (args.Length == 3) {
                    // A progress ID is accepted only if ProgressStore.ValidId approves it, and the
                    // publisher exists only after that check.
                    if (!ProgressStore.ValidId(args[2])) throw new ArgumentException("Invalid operation ID");
                    progressId = args[2]; publisher = new ProgressPublisher(progressId);
                }
                // The mode runs inside a SetupOperationLock, which is disposed after the final 100
                // percent report.
                using (SetupOperationLock operationLock = new SetupOperationLock()) {
                    Report(5, "Administrator ruxsati tasdiqlandi.");
                    if (args[0] == "--rename") RenameInstalled();
                    else if (args[0] == "--install") Install(); else Remove();
                    Report(100, args[0] == "--uninstall" ? "Klaviatura olib tashlandi." : "Klaviatura tayyor.");
                }
                return 0;
            } catch (Exception ex) {
                // The -1 percent passes Report unchanged to mark failure. A logging failure is
                // swallowed so the original error still decides the exit code.
                Report(-1, ex.Message); try { Log(ex.ToString()); } catch { }
                // A message box is shown only when no operation ID was given, since otherwise the
                // publisher has already carried the error.
                if (progressId == null)
                    MessageBox.Show(ex.Message, "Uzbek Keyboard — xatolik", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            } finally { if (publisher != null) publisher.Dispose(); }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SetupWindow window = new SetupWindow();
        // Preview mode only changes what the window shows; nothing is installed in this branch.
        if (args.Length == 1 && args[0] == "--preview-progress") window.ShowProgressPreview();
        Application.Run(window);
        return 0;
    }
}
