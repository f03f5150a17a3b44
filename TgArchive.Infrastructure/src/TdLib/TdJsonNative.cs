/*
 * Binds the TDLib JSON client functions through generated P/Invoke, and on Windows x64 points
 * every "tdjson" import from this assembly at the tdjson.dll shipped under native/tdlib-win-x64
 * beside the application. The static constructor registers the resolver before any import is first
 * called, and the resolver loads the DLL at most once through a lazy handle.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace TgArchive.Infrastructure.TdLib;

internal static partial class TdJsonNative
{
    private const uint LoadLibrarySearchDllLoadDirectory = 0x00000100;
    private const uint LoadLibrarySearchSystem32 = 0x00000800;

    /// <summary>
    /// Lazy holds the single module handle, so later resolutions reuse it and a failed load
    /// rethrows on each access.
    /// </summary>
    private static readonly Lazy<nint> ShippingNative = new(() =>
    {
        var path = Path.Combine(
            AppContext.BaseDirectory,
            "native",
            "tdlib-win-x64",
            "tdjson.dll");
        // The flags resolve the DLL's dependencies from its own folder and System32 only, not from
        // the current directory or PATH.
        var handle = LoadLibraryEx(
            path,
            nint.Zero,
            LoadLibrarySearchDllLoadDirectory | LoadLibrarySearchSystem32);

        if (handle == nint.Zero)
        {
            // The message carries the Win32 error code captured by SetLastError on the import.
            throw new DllNotFoundException(
                $"无法载入安装包中的 TDLib（Windows 错误 {Marshal.GetLastPInvokeError()}）。");
        }

        return handle;
    });

    static TdJsonNative()
    {
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            return;
        }

        // Returning zero for any other name lets the runtime fall back to its default probing.
        NativeLibrary.SetDllImportResolver(typeof(TdJsonNative).Assembly,
            static (name, _, _) => name == "tdjson"
                ? ShippingNative.Value
                : nint.Zero);
    }

    [LibraryImport("tdjson", EntryPoint = "td_create_client_id")]
    internal static partial int CreateClientId();

    [LibraryImport("tdjson", EntryPoint = "td_send", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void Send(int clientId, string request);

    [LibraryImport("tdjson", EntryPoint = "td_receive")]
    internal static partial nint Receive(double timeout);

    [LibraryImport("kernel32", EntryPoint = "LoadLibraryExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint LoadLibraryEx(
        string path,
        nint reserved,
        uint flags);
}
