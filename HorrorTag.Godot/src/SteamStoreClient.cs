/*
 * Loads an optional native Steam bridge beside the executable and binds invite polling and sending
 * to its exports. TryOpen picks a per-platform file name, loads it, binds the exports and runs the
 * init export, returning null and freeing the module on any failure. After Dispose runs the
 * shutdown export, PollInvite and OpenInvite no longer call into the library.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace HorrorTag.Godot;

/// <summary>Declines Steamworks support when its optional store plugin is absent.</summary>
internal sealed class SteamStoreClient : IDisposable
{
    readonly Poll _poll;
    readonly SendInvite _sendInvite;
    Shutdown? _shutdown;
    /// <summary>
    /// Reused on every poll; its 256-byte size is also the bound PollInvite rejects.
    /// </summary>
    readonly byte[] _inviteBuffer = new byte[256];

    SteamStoreClient(nint module)
    {
        _poll = Load<Poll>(module, "lorvonor_steam_poll");
        _sendInvite = Load<SendInvite>(module, "lorvonor_steam_invite");
        _shutdown = Load<Shutdown>(module, "lorvonor_steam_shutdown");
    }

    internal static SteamStoreClient? TryOpen(string executablePath, uint appId)
    {
        var root = System.IO.Path.GetDirectoryName(executablePath);
        if (string.IsNullOrEmpty(root)
            || !System.IO.Path.IsPathFullyQualified(executablePath)
            || appId == 0)
            return null;
        var library = OperatingSystem.IsWindows() ? "lorvonor_steam.dll"
            : OperatingSystem.IsLinux() ? "liblorvonor_steam.so"
            : OperatingSystem.IsMacOS() ? "../Frameworks/liblorvonor_steam.dylib"
            : null;
        if (library is null)
            return null;
        var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, library));
        // On Windows the bridge's dependencies resolve from its own folder and the SafeDirectories
        // set; other platforms use the default search.
        DllImportSearchPath? searchPaths = OperatingSystem.IsWindows()
            ? DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.SafeDirectories
            : null;
        if (!NativeLibrary.TryLoad(path, Assembly.GetExecutingAssembly(), searchPaths, out var module))
            return null;
        // Set only after init succeeds, so the finally frees the module on every early return or
        // exception, including a missing export thrown by GetExport.
        var open = false;
        try
        {
            var client = new SteamStoreClient(module);
            if (Load<Initialize>(module, "lorvonor_steam_init")(appId) != 1) return null;
            open = true;
            return client;
        }
        catch (EntryPointNotFoundException) { return null; }
        finally { if (!open) NativeLibrary.Free(module); }
    }

    internal string? PollInvite()
    {
        if (_shutdown is null) return null;
        var bytes = _poll(_inviteBuffer, _inviteBuffer.Length);
        // Only 1 to 255 bytes are decoded as UTF-8; zero, negative or buffer-filling counts give
        // no invite.
        return bytes is > 0 and < 256 ? Encoding.UTF8.GetString(_inviteBuffer, 0, bytes) : null;
    }

    internal bool OpenInvite(string connect) => _shutdown is not null && _sendInvite(connect) == 1;

    public void Dispose()
    {
        _shutdown?.Invoke();
        _shutdown = null;
    }

    static T Load<T>(nint module, string symbol) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(module, symbol));

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Initialize(uint appId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Poll([Out] byte[] connect, int capacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SendInvite([MarshalAs(UnmanagedType.LPUTF8Str)] string connect);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Shutdown();
}
