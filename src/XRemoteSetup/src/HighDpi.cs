// What net48 and Polyfill lack for ApplicationConfiguration.Initialize: Application.SetHighDpiMode.
internal enum HighDpiMode
{
    SystemAware
}

internal static class HighDpiExtensions
{
    extension(Application)
    {
        // Ignores the requested mode; on Windows NT it calls SetProcessDPIAware and returns its
        // result, and elsewhere it returns false without any native call.
        public static bool SetHighDpiMode(HighDpiMode mode) => Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
