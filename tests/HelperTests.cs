using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the helper modes' work from a temporary folder that stands in for the Windows folder:
/// System32/, SysWOW64/ and the PowerShell stand-in. Mono looks for the file by its literal name,
/// backslashes and all, and then runs the one at the path with slashes, so both are there.
/// </summary>
public sealed class HelperTests : IDisposable
{
    internal const string Layouts = @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts";
    private const string PowerShell = "System32/WindowsPowerShell/v1.0/powershell.exe";
    /// <summary>
    /// home is captured before the constructor changes the current directory, so Dispose can put it
    /// back.
    /// </summary>
    private readonly string home = Environment.CurrentDirectory, root;

    public HelperTests()
    {
        root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "SysWOW64"));
        Directory.CreateDirectory(Path.Combine(root, Path.GetDirectoryName(PowerShell)));
        string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "powershell.sh");
        File.Copy(standIn, Path.Combine(root, PowerShell));
        File.Copy(standIn, Path.Combine(root, PowerShell.Replace('/', '\\')));
        // Only the slash path gets the execute bit, since that is the copy that runs.
        Process.Start("chmod", "+x \"" + Path.Combine(root, PowerShell) + "\"").WaitForExit();
        // The current directory is the process's, which is one reason the tests cannot run in
        // parallel.
        Environment.CurrentDirectory = root;
        Registry.LocalMachine.CreateSubKey(Layouts).Dispose();
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = home;
        Directory.Delete(root, true);
        CleanRegistry();
    }

    internal static void CleanRegistry()
    {
        // Besides the layout's own id, these are the two ids the conflict test writes; passing
        // false makes a missing key no error.
        foreach (string id in new[] { SetupProgram.Id, "A0000443", "A0990443" })
            Registry.LocalMachine.DeleteSubKeyTree(Layouts + @"\" + id, false);
    }

    internal static void Call(string method)
    {
        // The reflected call wraps any thrown exception in TargetInvocationException; rethrowing
        // the inner one lets Assert.Throws see the helper's own exception type.
        try { typeof(SetupProgram).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    /// <summary>
    /// On a machine that is not x64 the helpers must refuse; that is asserted there instead.
    /// </summary>
    private static bool Amd64()
    {
        // When this returns false after asserting the refusal, callers return early and skip the
        // x64-only checks.
        if (RuntimeInformation.OSArchitecture == Architecture.X64) return true;
        Assert.Throws<PlatformNotSupportedException>(() => Call("Install"));
        return false;
    }

    private static string Dll(string folder) { return Path.Combine(folder, SetupProgram.Dll); }
    private string LanguageList() { return File.ReadAllText(Path.Combine(root, "languages.txt")); }

    private static void SetLayout(string id, string file, string layoutId, string text)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Layouts + @"\" + id))
        {
            key.SetValue("Layout File", file); key.SetValue("Layout Id", layoutId); key.SetValue("Layout Text", text);
        }
    }

    [Fact]
    public void SelfTestThroughMain()
    {
        Assert.Equal(0, SetupProgram.Main(new[] { "--self-test" }));
        Assert.Equal(2, SetupProgram.Main(new[] { "--self-test", "extra" }));
    }

    [Fact]
    public void VerifyRefusesWhatIsNoLayoutDll()
    {
        byte[] amd64 = SetupProgram.Resource("amd64");
        Assert.StartsWith("x64", new LayoutInspector(amd64).Verify());
        Assert.StartsWith("x86", new LayoutInspector(SetupProgram.Resource("wow64")).Verify());
        // The PE header offset is read from 0x3C, exactly as LayoutInspector reads it.
        int pe = BitConverter.ToInt32(amd64, 0x3C);
        Func<Action<byte[]>, InvalidDataException> refused = change =>
        {
            byte[] copy = (byte[])amd64.Clone(); change(copy);
            return Assert.Throws<InvalidDataException>(() => new LayoutInspector(copy).Verify());
        };
        refused(b => b[0] = (byte)'X');
        // Byte pe + 23 is the high byte of the Characteristics word, so clearing 0x20 there (0xDF
        // = ~0x20) clears the 0x2000 DLL flag.
        refused(b => b[pe + 22 + 1] &= 0xDF);
        // Writes machine 0x014C (x86) in little-endian order while the optional header stays
        // PE32+, so the machine/magic pairing check fails.
        refused(b => { b[pe + 4] = 0x4C; b[pe + 5] = 0x01; });
        // The first ASCII occurrence of the name is overwritten, so no export name matches and the
        // refusal message names the missing export.
        int name = Encoding.ASCII.GetString(amd64).IndexOf("KbdLayerDescriptor", StringComparison.Ordinal);
        Assert.Contains("KbdLayerDescriptor", refused(b => b[name] = (byte)'X').Message);
        // Only the headers and a little more are kept, so later reads go past the end and
        // LayoutInspector's bounds checks throw InvalidDataException rather than an index error.
        byte[] truncated = new byte[pe + 200];
        Array.Copy(amd64, truncated, truncated.Length);
        Assert.Throws<InvalidDataException>(() => new LayoutInspector(truncated).Verify());
    }

    [Fact]
    public void InstallPutsFilesRegistrationAndTipInPlace()
    {
        if (!Amd64()) return;
        Call("Install");
        Assert.Equal(SetupProgram.Resource("amd64"), File.ReadAllBytes(Dll("System32")));
        Assert.Equal(SetupProgram.Resource("wow64"), File.ReadAllBytes(Dll("SysWOW64")));
        Assert.True(SetupProgram.Installed());
        Assert.Equal(SetupProgram.DisplayName, SetupProgram.InstalledName());
        // The language list is read from languages.txt in the temporary folder; it must hold the
        // language tag followed by the tip.
        Assert.Contains("uz-Latn-UZ " + SetupProgram.Tip, LanguageList());
    }

    [Fact]
    public void RemoveTakesTipAndRegistrationOutAndKeepsFiles()
    {
        if (!Amd64()) return;
        Call("Install");
        Call("Remove");
        Assert.False(SetupProgram.Installed());
        Assert.Null(SetupProgram.InstalledName());
        Assert.DoesNotContain(SetupProgram.Tip, LanguageList());
        // en-US must survive, so removal takes out only this layout's tip.
        Assert.Contains("en-US", LanguageList());
        Assert.True(File.Exists(Dll("System32")) && File.Exists(Dll("SysWOW64")));
    }

    [Fact]
    public void RenameRestoresDisplayNameAndKeepsPreviousText()
    {
        if (!Amd64()) return;
        Call("Install");
        // Replacing the display text and renaming twice checks that a repeated rename keeps the
        // first saved previous text instead of overwriting it with the display name.
        SetLayout(SetupProgram.Id, SetupProgram.Dll, "0E31", "Eski nom");
        Call("RenameInstalled");
        Call("RenameInstalled");
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SetupProgram.LayoutKey))
        {
            Assert.Equal(SetupProgram.DisplayName, key.GetValue("Layout Text"));
            Assert.Equal("Eski nom", key.GetValue("Previous Layout Text"));
        }
        // With no registration left, renaming must refuse.
        CleanRegistry();
        Assert.Throws<InvalidOperationException>(() => Call("RenameInstalled"));
    }

    [Fact]
    public void ConflictingRegistrationsAreRefusedWithNothingWritten()
    {
        if (!Amd64()) return;
        Action refused = () =>
        {
            Assert.Throws<InvalidOperationException>(() => Call("Install"));
            Assert.False(File.Exists(Dll("System32")) || File.Exists(Dll("SysWOW64")));
            Assert.False(File.Exists(Path.Combine(root, "languages.txt")));
            Assert.False(SetupProgram.Installed());
            CleanRegistry();
        };
        // Three conflicts are tried in turn: the own id pointing at another file, another id, and
        // another id whose layout id differs from 0E31 only in case; after each, nothing may be
        // written and the registry is reset.
        SetLayout(SetupProgram.Id, "other.dll", "0E31", "Boshqa");
        refused();
        SetLayout("A0000443", "uznew3.dll", "0E30", "Eski");
        refused();
        SetLayout("A0990443", "other.dll", "0e31", "Boshqa");
        refused();
    }

    [Fact]
    public void FailingLanguageScriptKeepsFilesAndRegistration()
    {
        if (!Amd64()) return;
        File.WriteAllText(Path.Combine(root, PowerShell), "#!/bin/sh\necho broken >&2\nexit 1\n");
        Exception error = Assert.Throws<InvalidOperationException>(() => Call("Install"));
        Assert.StartsWith("Til sozlamalari to‘liq tasdiqlanmadi", error.Message);
        Assert.Contains("broken", error.Message);
        Assert.True(File.Exists(Dll("System32")) && SetupProgram.Installed());
    }

    [Fact]
    public void InstallRecoveryOutcomes()
    {
        StringBuilder undone = new StringBuilder();
        InstallRecovery recovery = new InstallRecovery(false);
        // Steps run newest first, so "1" then "2" added gives "21".
        recovery.Add(() => undone.Append("1")); recovery.Add(() => undone.Append("2"));
        Assert.True(recovery.Rollback());
        Assert.Equal("21", undone.ToString());

        recovery = new InstallRecovery(false);
        recovery.Add(() => undone.Append("3"));
        // Both ways of blocking rollback are tried, marking the language list or constructing with
        // replaceOwn true; neither undo runs, so the text stays "21".
        recovery.LanguageMayReferenceFiles();
        Assert.False(recovery.Rollback());
        recovery = new InstallRecovery(true);
        recovery.Add(() => undone.Append("4"));
        Assert.False(recovery.Rollback());
        Assert.Equal("21", undone.ToString());

        recovery = new InstallRecovery(false);
        // The throwing step is newest, so it runs first and stops the rollback before "5" is
        // appended.
        recovery.Add(() => undone.Append("5")); recovery.Add(() => { throw new IOException("undo"); });
        Assert.Throws<IOException>(() => recovery.Rollback());
        Assert.Equal("21", undone.ToString());
    }

    [Fact]
    public void OperationLockRefusesSecondHolder()
    {
        Func<Exception> other = () =>
        {
            Exception refusal = null;
            // The second attempt runs on another thread because a mutex is reentrant for the
            // thread that owns it, and a same-thread attempt would succeed.
            Thread thread = new Thread(() => { try { new SetupOperationLock().Dispose(); } catch (Exception ex) { refusal = ex; } });
            thread.Start(); thread.Join();
            return refusal;
        };
        using (new SetupOperationLock())
            Assert.IsType<InvalidOperationException>(other());
        // After the first lock is disposed, a new holder succeeds and releases, so no refusal
        // comes back.
        Assert.Null(other());
    }

    [Fact]
    public async Task PublishedLinesParseBack()
    {
        string id = Guid.NewGuid().ToString("N");
        using (NamedPipeServerStream server = new NamedPipeServerStream(ProgressStore.Prefix + id, PipeDirection.In))
        {
            // Waiting for the client runs on a task so the publisher can be created while the
            // server waits.
            Task waiting = Task.Run(() => server.WaitForConnection());
            using (ProgressPublisher publisher = new ProgressPublisher(id))
            {
                await waiting;
                // The tab and newline inside the message must come back as spaces, and the
                // 3000-character message must come back cut to 2000 characters plus an ellipsis.
                publisher.Write(40, "a\tb\nc");
                publisher.Write(-1, new string('x', 3000));
            }
            using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
            {
                ProgressEntry first = ProgressEntry.Parse(reader.ReadLine()), second = ProgressEntry.Parse(reader.ReadLine());
                Assert.Equal(40, first.Percent); Assert.Equal("a b c", first.Message);
                Assert.Equal(-1, second.Percent); Assert.Equal(new string('x', 2000) + "…", second.Message);
            }
        }
    }

    [Fact]
    public void ParseAcceptsOnlyPercentTabMessage()
    {
        Assert.Equal(35, ProgressEntry.Parse("35\tText").Percent);
        Assert.Equal("Xato", ProgressEntry.Parse("-1\tXato").Message);
        // Only the first tab splits, so later tabs stay in the message.
        Assert.Equal("a\tb", ProgressEntry.Parse("100\ta\tb").Message);
        // In turn: no tab, empty percent, a word, a decimal, above 100 and below -1; each must
        // give null.
        foreach (string line in new[] { "35 Text", "\tText", "x\tText", "3.5\tText", "101\tText", "-2\tText" })
            Assert.Null(ProgressEntry.Parse(line));
    }
}
