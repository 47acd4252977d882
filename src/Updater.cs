/*
 * Wraps the WinSparkle native library so the app can check a signed update feed, either with a
 * dialog or silently. Start configures the library and runs its init once, and Check and
 * CheckAtLaunch both call it before asking for a check. The constructor turns the app's four
 * callbacks into native callbacks: one answers whether the app may close, one closes it, and one
 * launches the installer or calls cancel. The initialized flag links Start and Dispose, so cleanup
 * runs only after a successful init.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

sealed class Updater : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CanShutdown();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Notify();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int RunInstaller(
        [MarshalAs(UnmanagedType.LPWStr)] string path
    );

    private const string Feed =
        "https://downloads.example/updates/windows-x64.xml";

    private const string Library = "WinSparkle.dll";

    /// <summary>
    /// These readonly fields keep the callback delegates reachable for as long as this object
    /// lives, so the native library never calls into a delegate the garbage collector has freed.
    /// </summary>
    private readonly CanShutdown canShutdown;
    private readonly Notify shutdown;
    private readonly RunInstaller runInstaller;
    /// <summary>
    /// Set only after win_sparkle_init returns, so if Start throws partway, a later call retries
    /// the whole setup.
    /// </summary>
    private bool initialized;

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern int win_sparkle_set_eddsa_public_key(
        [MarshalAs(UnmanagedType.LPStr)] string key
    );

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_appcast_url(
        [MarshalAs(UnmanagedType.LPStr)] string url
    );

    [DllImport(Library, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_app_details(
        string company,
        string app,
        string version
    );

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_lang(
        [MarshalAs(UnmanagedType.LPStr)] string language
    );

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_can_shutdown_callback(
        CanShutdown callback
    );

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_shutdown_request_callback(
        Notify callback
    );

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_user_run_installer_callback(
        RunInstaller callback
    );

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_automatic_check_for_updates(int state);

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_init();

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_check_update_with_ui();

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_check_update_without_ui();

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_cleanup();

    public Updater(
        Func<bool> prepare,
        Func<bool> stillReady,
        Action close,
        Action cancel
    )
    {
        // Converts the app's answer to the native int convention: true becomes 1 and false becomes
        // 0.
        canShutdown = () => prepare() ? 1 : 0;
        shutdown = () => close();
        runInstaller = path =>
        {
            try
            {
                // All three checks must pass. For example, "Setup.EXE" passes the case-insensitive
                // extension test and ".msi" fails it. stillReady is asked last, just before
                // launch.
                if (
                    File.Exists(path) &&
                    string.Equals(
                        Path.GetExtension(path),
                        ".exe",
                        StringComparison.OrdinalIgnoreCase
                    ) &&
                    stillReady()
                )
                {
                    var startInfo = new ProcessStartInfo(path, "/STOCKOUTBOXUPDATE");
                    startInfo.UseShellExecute = true;
                    // With shell execute, Process.Start may return null when no new process is
                    // started, and that case falls through to cancel.
                    using (var installer = Process.Start(startInfo))
                        if (installer != null)
                            return 1;
                }
            }
            catch (Win32Exception) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            // Every path that doesn't start the installer ends here, including the three caught
            // exception types, and reports -1. Other exception types escape the callback.
            cancel();
            return -1;
        };
    }

    public void Start(string language)
    {
        // Repeated calls do nothing, so Check and CheckAtLaunch can both call Start freely.
        if (initialized)
            return;
        // Trim drops surrounding whitespace, such as a trailing newline. A missing file or invalid
        // Base64 throws here.
        var key = File.ReadAllText(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-public-key.txt")
        )
        .Trim();
        // An EdDSA public key is 32 bytes, so any other decoded length is rejected before the
        // library sees it. The library's own setter must also return 1.
        if (
            Convert.FromBase64String(key).Length != 32 ||
            win_sparkle_set_eddsa_public_key(key) != 1
        )
            throw new InvalidOperationException(
                "Stock Outbox update signing key is invalid."
            );
        win_sparkle_set_appcast_url(Feed);
        win_sparkle_set_app_details(
            "Stock Outbox",
            "Stock Outbox",
            Program.CurrentVersion
        );
        win_sparkle_set_lang(language);
        win_sparkle_set_can_shutdown_callback(canShutdown);
        win_sparkle_set_shutdown_request_callback(shutdown);
        win_sparkle_set_user_run_installer_callback(runInstaller);
        // Automatic checking is switched off, so checks happen only through Check and
        // CheckAtLaunch.
        win_sparkle_set_automatic_check_for_updates(0);
        // All configuration calls above must come before init.
        win_sparkle_init();
        initialized = true;
    }

    public void Check(string language)
    {
        Start(language);
        win_sparkle_check_update_with_ui();
    }

    public void CheckAtLaunch(string language)
    {
        Start(language);
        win_sparkle_check_update_without_ui();
    }

    public void Dispose()
    {
        if (initialized)
            win_sparkle_cleanup();
        // Resetting the flag means a second Dispose skips cleanup, and a later Start would
        // initialize again.
        initialized = false;
    }
}
