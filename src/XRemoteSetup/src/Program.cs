/*
 * Per-user installer that carries a zipped payload as an embedded resource, checks it against a
 * fixed SHA-256 hash, extracts it into a build-specific folder under local application data, and
 * then checks the extracted files against the hash list inside the package. Main picks a mode from
 * the arguments: extract-only, uninstall, silent install, or a small dialog whose button runs
 * Install on a worker thread and then calls Launch. Install copies the running executable to
 * Uninstall.exe, creates two shortcuts and writes an Uninstall registry entry under the current
 * user. Uninstall reads the same package list, shortcut targets and registry path to undo that
 * work. An exception that reaches Main is written to setup-error.txt, and Main returns exit code
 * 1.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;

internal static class Program
{
    /// <summary>
    /// Hex SHA-256 of the whole embedded payload. Extract compares it case-insensitively before it
    /// reads any zip entry.
    /// </summary>
    private const string PayloadHash = "9dcaaee12829b73104e80cf3634e0be2fe14d9e71a78b4720bbad83cef09b094";
    /// <summary>
    /// Build names the versions subfolder, appears in DisplayVersion and is written to
    /// installed-build.txt. A different value therefore installs into a separate folder, and
    /// uninstall only touches the folder for the build it was compiled with.
    /// </summary>
    private const string Build = "20261017-r5";
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\XRemoteDesktop";

    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XRemoteDesktop");
    private static string VersionDir => Path.Combine(Root, "versions", Build);

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            // Extract-only needs exactly two arguments. The second is a destination resolved
            // against the current directory. This mode skips shortcuts, the registry entry and
            // launch.
            if (args.Length == 2 && args[0] == "--extract-only")
            {
                Extract(Path.GetFullPath(args[1]));
                return 0;
            }
            // Uninstall is checked before silent so that QuietUninstallString, which passes both
            // flags, uninstalls rather than installs.
            if (args.Contains("--uninstall")) return Uninstall(args.Contains("--silent"));
            if (args.Contains("--silent"))
            {
                Install();
                if (!args.Contains("--no-launch")) Launch();
                return 0;
            }
            using var form = new Form
            {
                Text = "XRemote Kurulum",
                Width = 530,
                Height = 300,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Font = new Font("Segoe UI", 10)
            };
            var title = new Label { Text = "XRemote Windows Beta", Left = 28, Top = 24, Width = 450, Font = new Font("Segoe UI", 17, FontStyle.Bold), Height = 42 };
            var status = new Label { Text = "Bu kullanıcı için kurulum yapılır.\nEski XRemote dosyalarınız ve bağlantı ayarlarınız korunur.\n\nKurulum tamamlanınca XRemote açılır.", Left = 28, Top = 80, Width = 455, Height = 100 };
            var button = new Button { Text = "Kur ve XRemote'u aç", Left = 255, Top = 195, Width = 225, Height = 42 };
            // Install runs on the thread pool so the form keeps responding. After the await,
            // control returns to the UI thread, where Launch and Close run. On failure the button
            // is re-enabled so the user can retry.
            button.Click += async (_, _) =>
            {
                button.Enabled = false;
                status.Text = "Dosyalar doğrulanıyor ve kuruluyor…";
                try { await Task.Run(Install); Launch(); form.Close(); }
                catch (Exception ex) { status.Text = "Kurulum tamamlanamadı: " + ex.Message; button.Enabled = true; }
            };
            form.Controls.AddRange([title, status, button]);
            Application.Run(form);
            return 0;
        }
        catch (Exception ex)
        {
            // Root may not exist yet if the failure happened before Install created it.
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "setup-error.txt"), ex.ToString());
            // Silent and extract-only runs show no dialog and report only through the exit code
            // and the log file.
            if (!args.Contains("--silent") && !args.Contains("--extract-only")) MessageBox.Show(ex.Message, "XRemote Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Extract(string destination)
    {
        Directory.CreateDirectory(destination);
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip") ?? throw new InvalidOperationException("Kurulum paketi bulunamadı.");
        // The resource is copied into memory so that the bytes that were hashed are the same bytes
        // that get unzipped.
        using var copy = new MemoryStream(); stream.CopyTo(copy);
        if (!Convert.ToHexString(SHA256.HashData(copy.ToArray())).Equals(PayloadHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Kurulum paketi doğrulanamadı.");
        copy.Position = 0;
        using var zip = new ZipArchive(copy, ZipArchiveMode.Read);
        // The trailing separator stops a sibling folder from passing the StartsWith test. For
        // example, root C:\a\ rejects C:\ab\x.dll, which a plain C:\a prefix would accept.
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var item in zip.Entries)
        {
            // GetFullPath collapses .. segments, so an entry such as ../x.dll resolves outside
            // root and the next check rejects it.
            var target = Path.GetFullPath(Path.Combine(destination, item.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Geçersiz paket yolu.");
            // An entry with an empty Name is a directory entry.
            if (item.Name.Length == 0) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing files are overwritten, so running the same build again replaces its files.
            item.ExtractToFile(target, true);
        }
        Verify(destination);
    }

    private static void Verify(string directory)
    {
        // package-files.json maps relative paths to hex SHA-256 values. Files that are not listed
        // are never checked, and a listed file that is missing makes OpenRead throw.
        var files = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(directory, "package-files.json"))) ?? throw new InvalidDataException("Dosya listesi okunamadı.");
        foreach (var expected in files)
        {
            using var file = File.OpenRead(Path.Combine(directory, expected.Key));
            if (!Convert.ToHexString(SHA256.HashData(file)).Equals(expected.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dosya doğrulanamadı: " + expected.Key);
        }
    }

    private static void Install()
    {
        var exe = Path.Combine(VersionDir, "xremote.exe");
        // Installing is refused while this same build's exe is running, but processes from other
        // builds pass. If MainModule throws Win32Exception, that process is skipped.
        foreach (var process in Process.GetProcessesByName("xremote"))
            using (process) try { if (string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Kurulumdan önce açık XRemote penceresini kapatın."); }
            catch (System.ComponentModel.Win32Exception) { }
        Extract(VersionDir);
        Directory.CreateDirectory(Root);
        var currentExe = Environment.ProcessPath ?? throw new InvalidOperationException("Kurucu yolu bulunamadı.");
        var uninstall = Path.Combine(Root, "Uninstall.exe");
        // The copy is skipped when the installer is already Uninstall.exe, because a file cannot
        // be copied onto itself.
        if (!string.Equals(currentExe, uninstall, StringComparison.OrdinalIgnoreCase)) File.Copy(currentExe, uninstall, true);

        var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "XRemote.lnk");
        // An existing desktop shortcut is saved once as .previous. Later installs keep that first
        // saved copy, and Uninstall restores it.
        if (File.Exists(desktop) && !File.Exists(desktop + ".previous")) File.Copy(desktop, desktop + ".previous");
        Shortcut(desktop, exe);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "XRemote Beta.lnk"), exe);
        // The key is under HKCU, so no elevation is needed. CreateSubKey opens the key if it
        // already exists, so a reinstall overwrites the values.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
        key.SetValue("DisplayName", "XRemote Desktop Beta");
        key.SetValue("DisplayVersion", "1.0.3.1-beta / " + Build);
        key.SetValue("Publisher", "Sample Software Ltd");
        key.SetValue("InstallLocation", Root);
        key.SetValue("DisplayIcon", exe);
        key.SetValue("UninstallString", "\"" + uninstall + "\" --uninstall");
        key.SetValue("QuietUninstallString", "\"" + uninstall + "\" --uninstall --silent");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        File.WriteAllText(Path.Combine(Root, "installed-build.txt"), Build);
    }

    private static void Shortcut(string path, string exe)
    {
        // The WScript.Shell COM object creates the .lnk file, and late binding through dynamic
        // avoids an interop reference.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Kısayol bileşeni yok.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = exe;
        link.WorkingDirectory = VersionDir;
        link.Description = "XRemote uzak masaüstü";
        link.Save();
        // Both COM objects are released explicitly instead of waiting for finalization.
        Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
    }

    private static void Launch() => Process.Start(new ProcessStartInfo(Path.Combine(VersionDir, "xremote.exe")) { WorkingDirectory = VersionDir, UseShellExecute = true });

    private static int Uninstall(bool silent)
    {
        // Declining the prompt still returns 0.
        if (!silent && MessageBox.Show("XRemote Desktop Beta kaldırılsın mı? Bağlantı ayarlarınız korunur.", "XRemote", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(VersionDir).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Geçersiz kaldırma yolu.");
        var packageFiles = Path.Combine(VersionDir, "package-files.json");
        // Only the files named in the package list plus four fixed names are deleted. Other files
        // and the folders themselves stay, and if the list is missing nothing in the folder is
        // removed.
        if (File.Exists(packageFiles))
            foreach (var relative in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(packageFiles))!.Keys.Concat(["LICENSE.txt", "THIRD_PARTY_NOTICES.txt", "KULLANIM.txt", "package-files.json"]))
            {
                var path = Path.GetFullPath(Path.Combine(VersionDir, relative));
                // This uses the same containment rule as Extract, so a listed path containing ..
                // cannot delete outside Root.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Geçersiz dosya yolu.");
                if (File.Exists(path)) File.Delete(path);
            }
        var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "XRemote.lnk");
        RemoveOwnedShortcut(desktop);
        // The saved shortcut is restored only when the desktop slot is now empty. The .previous
        // file itself is left in place.
        if (File.Exists(desktop + ".previous") && !File.Exists(desktop)) File.Copy(desktop + ".previous", desktop);
        RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "XRemote Beta.lnk"));
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        return 0;
    }

    private static void RemoveOwnedShortcut(string path)
    {
        if (!File.Exists(path)) return;
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic link = shell.CreateShortcut(path);
        string target = link.TargetPath;
        Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
        // Only a shortcut whose target is exactly this build's exe is deleted, so a shortcut that
        // points elsewhere is kept.
        if (string.Equals(target, Path.Combine(VersionDir, "xremote.exe"), StringComparison.OrdinalIgnoreCase)) File.Delete(path);
    }
}

/// <summary>
/// Applies WinForms startup settings, and Main calls it before creating any window or message box.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware scales the dialog's fixed pixel layout by the system DPI.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
