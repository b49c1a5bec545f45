/*
 * Placeholder keyboard-layout DLL. The real uzjb31.dll is not available, so this stands in for it
 * as the setup's amd64 and wow64 payloads. Like every layout DLL it exports KbdLayerDescriptor;
 * the table it hands back is empty (all zero) and maps no keys.
 *
 * Built with Debian's gcc-mingw-w64-x86-64 and gcc-mingw-w64-i686:
 *   x86_64-w64-mingw32-gcc -shared -s -O2 -o stubs/amd64/uzjb31.dll stubs/kbdlayout.c
 *   i686-w64-mingw32-gcc -shared -s -O2 -o stubs/wow64/uzjb31.dll stubs/kbdlayout.c
 */
static void *table[32];

__declspec(dllexport) void *KbdLayerDescriptor(void)
{
    return table;
}
