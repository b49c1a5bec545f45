/*
 * Helpers of the elevated modes. LayoutInspector checks that a payload is a keyboard-layout DLL
 * for its machine before anything is written; NativePlatform refuses machines whose System32 is
 * not the 64-bit folder; SetupOperationLock keeps two helpers from running at once; and
 * InstallRecovery collects the undo steps of an install for its rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal sealed class LayoutInspector {
    private readonly byte[] data;

    internal LayoutInspector(byte[] data) { this.data = data; }

    private static InvalidDataException Fail(string what) {
        return new InvalidDataException("Klaviatura fayli yaroqsiz: " + what);
    }
    private int U16(long at) {
        if (at < 0 || at + 2 > data.Length) throw Fail("fayl qisqa.");
        return BitConverter.ToUInt16(data, (int)at);
    }
    private long U32(long at) {
        if (at < 0 || at + 4 > data.Length) throw Fail("fayl qisqa.");
        return BitConverter.ToUInt32(data, (int)at);
    }

    /// <summary>
    /// Checks the DOS and PE headers, the DLL flag, that machine and optional header agree (x64 with
    /// PE32+, x86 with PE32), and that the export directory names KbdLayerDescriptor. Returns one
    /// line naming what was found; any failed check throws InvalidDataException.
    /// </summary>
    internal string Verify() {
        if (U16(0) != 0x5A4D) throw Fail("MZ sarlavhasi yo‘q.");
        long pe = U32(0x3C);
        if (U32(pe) != 0x4550) throw Fail("PE imzosi yo‘q.");
        int machine = U16(pe + 4), sections = U16(pe + 6), optionalSize = U16(pe + 20);
        if ((U16(pe + 22) & 0x2000) == 0) throw Fail("DLL emas.");
        long optional = pe + 24;
        int magic = U16(optional);
        string kind;
        if (machine == 0x8664 && magic == 0x20B) kind = "x64";
        else if (machine == 0x14C && magic == 0x10B) kind = "x86";
        else throw Fail("mashina turi va sarlavha mos emas.");
        long directories = optional + (magic == 0x20B ? 112 : 96);
        if (U32(directories - 4) < 1 || U32(directories) == 0) throw Fail("eksport jadvali yo‘q.");
        long exports = Offset(U32(directories), optional + optionalSize, sections);
        long count = U32(exports + 24), names = Offset(U32(exports + 32), optional + optionalSize, sections);
        for (long i = 0; i < count; ++i) {
            if (Name(Offset(U32(names + 4 * i), optional + optionalSize, sections)) == "KbdLayerDescriptor")
                return kind + " klaviatura DLL, " + data.Length + " bayt, SHA-256 " + SetupProgram.Hash(data);
        }
        throw Fail("KbdLayerDescriptor eksporti yo‘q.");
    }

    /// <summary>
    /// Maps a relative virtual address to a file offset through the section table.
    /// </summary>
    private long Offset(long rva, long table, int sections) {
        for (int i = 0; i < sections; ++i) {
            long section = table + 40 * i, start = U32(section + 12), size = Math.Max(U32(section + 8), U32(section + 16));
            if (rva >= start && rva < start + size) return rva - start + U32(section + 20);
        }
        throw Fail("manzil hech bir bo‘limda emas.");
    }
    private string Name(long at) {
        StringBuilder name = new StringBuilder();
        for (; ; ++at) {
            if (at < 0 || at >= data.Length) throw Fail("fayl qisqa.");
            if (data[at] == 0) return name.ToString();
            name.Append((char)data[at]);
        }
    }
}

internal static class NativePlatform {
    /// <summary>
    /// The DLLs go into System32 and SysWOW64 by name, which is only right for a 64-bit process on
    /// x64 Windows.
    /// </summary>
    internal static void RequireAmd64() {
        if (RuntimeInformation.OSArchitecture != Architecture.X64 || !Environment.Is64BitProcess)
            throw new PlatformNotSupportedException("Bu o‘rnatuvchi faqat x64 Windows’da 64-bit jarayon sifatida ishlaydi.");
    }
}

/// <summary>
/// Holds a machine-wide mutex for one helper mode; a second holder is refused at once.
/// </summary>
internal sealed class SetupOperationLock : IDisposable {
    private readonly Mutex mutex = new Mutex(false, @"Global\YangiOzbekAlifbosi.Setup");

    internal SetupOperationLock() {
        bool held;
        // An abandoned mutex still passes to this thread, so a crashed helper blocks nobody.
        try { held = mutex.WaitOne(0); } catch (AbandonedMutexException) { held = true; }
        if (!held) {
            mutex.Dispose();
            throw new InvalidOperationException("Boshqa o‘rnatish amali bajarilmoqda. U tugashini kuting.");
        }
    }

    public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
}

/// <summary>
/// Undo steps of one install. Once the language list may reference the files, nothing is undone,
/// so the files and registration stay for a later repair or removal.
/// </summary>
internal sealed class InstallRecovery {
    private readonly List<Action> steps = new List<Action>();
    private bool languageTouched;

    /// <summary>
    /// replaceOwn: the list may already hold the tip from the earlier install.
    /// </summary>
    internal InstallRecovery(bool replaceOwn) { languageTouched = replaceOwn; }

    internal void Add(Action undo) { steps.Add(undo); }

    internal void LanguageMayReferenceFiles() { languageTouched = true; }

    /// <summary>
    /// Runs the steps newest first and returns true, or returns false without undoing anything once
    /// the language list may reference the files. A step that throws stops the rollback.
    /// </summary>
    internal bool Rollback() {
        if (languageTouched) return false;
        for (int i = steps.Count - 1; i >= 0; --i) { steps[i](); steps.RemoveAt(i); }
        return true;
    }
}
