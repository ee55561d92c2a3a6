/*
 * Runs the built setup end to end under mono as a child process, giving each test instance its own
 * temporary HOME. It then checks the files, exit codes and Mono registry folders that the setup
 * leaves behind. Start builds every child process, whether setup or xdotool, with that HOME. Run
 * waits for the setup and returns its exit code, while the window tests answer dialogs by sending
 * keys through xdotool. Root and BuildDir name the install locations that the assertions expect.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

// Runs the built setup as its users run it here: `mono XRemoteSetup.exe OPTIONS`, each test with its own HOME.
public class SetupTests
{
    /// <summary>
    /// Goes up five levels from the test output folder to reach the setup project's Debug net48
    /// build, so that build must exist before the tests run.
    /// </summary>
    private static readonly string Setup = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/XRemoteSetup/bin/Debug/net48/XRemoteSetup.exe"));
    private static readonly string[] TextFiles = ["LICENSE.txt", "THIRD_PARTY_NOTICES.txt", "KULLANIM.txt"];
    private readonly string home = Directory.CreateTempSubdirectory("xremote-home").FullName;
    private string Root => Path.Combine(home, ".local/share/XRemoteDesktop");
    /// <summary>
    /// The fixed version folder under Root that the install and uninstall tests look in.
    /// </summary>
    private string BuildDir => Path.Combine(Root, "versions/20261017-r5");

    private Process Start(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false };
        info.Environment["HOME"] = home;
        // Removed so that inherited XDG values cannot direct the setup away from the temporary
        // HOME.
        info.Environment.Remove("XDG_DATA_HOME");
        info.Environment.Remove("XDG_DESKTOP_DIR");
        return Process.Start(info)!;
    }

    private int Run(params string[] args)
    {
        using var process = Start("mono", [Setup, .. args]);
        // A hung setup fails the test after 60 seconds instead of blocking the run, but the
        // process is only disposed, not killed.
        Assert.True(process.WaitForExit(60000), "the setup did not exit");
        return process.ExitCode;
    }

    [Fact]
    public void ExtractOnlyUnzipsAndVerifiesThePackage()
    {
        var dir = Path.Combine(home, "out");
        Assert.Equal(0, Run("--extract-only", dir));
        // The manifest maps each relative file name to its lowercase hex SHA-256, and the loop
        // below recomputes that hash for every listed file.
        var files = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, "package-files.json")))!;
        Assert.Contains("xremote.exe", files.Keys);
        foreach (var file in files)
            Assert.Equal(file.Value, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, file.Key)))));
        Assert.All(TextFiles, name => Assert.True(File.Exists(Path.Combine(dir, name)), name));
    }

    [Fact]
    public void SilentInstallPutsThePackageAndUninstallerInPlace()
    {
        // The exit code is not asserted here; only the resulting files are checked.
        Run("--silent", "--no-launch");
        Assert.All(["xremote.exe", "package-files.json", .. TextFiles], name => Assert.True(File.Exists(Path.Combine(BuildDir, name)), name));
        Assert.True(File.Exists(Path.Combine(Root, "Uninstall.exe")), "Uninstall.exe (under Mono, Environment.ProcessPath is mono itself)");
        Assert.True(File.Exists(Path.Combine(Root, "setup-error.txt")), "the shortcut step Mono refuses is recorded");
    }

    [Fact]
    public void WindowButtonInstalls()
    {
        // Started with no options so that the setup shows its window; the finally block kills it
        // whatever the outcome.
        using var setup = Start("mono", Setup);
        try
        {
            var uninstall = Path.Combine(Root, "Uninstall.exe");
            // Presses Return in the XRemote Kurulum window up to 100 times, 200 ms apart, until
            // Uninstall.exe appears; --sync makes each xdotool call wait for the window first.
            for (var i = 0; i < 100 && !File.Exists(uninstall); i++)
            {
                using var press = Start("xdotool", "search", "--sync", "--name", "XRemote Kurulum", "key", "Return");
                Assert.True(press.WaitForExit(60000), "no setup window");
                Thread.Sleep(200);
            }
            Assert.True(File.Exists(Path.Combine(BuildDir, "xremote.exe")));
            Assert.True(File.Exists(uninstall));
        }
        finally { setup.Kill(); }
    }

    [Fact]
    public void UninstallAsksThenRemovesOnlyThePackage()
    {
        // Builds an installed state by hand: the package extracted into BuildDir, a user file, a
        // previous desktop shortcut and a registry uninstall entry.
        Assert.Equal(0, Run("--extract-only", BuildDir));
        File.WriteAllText(Path.Combine(BuildDir, "notes.txt"), "the user's own");
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        File.WriteAllText(Path.Combine(home, "Desktop/XRemote.lnk.previous"), "previous shortcut");
        // Mono keeps the CurrentUser registry as lowercased folders under ~/.mono/registry, each
        // folder holding a values.xml file.
        var entry = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/xremotedesktop");
        Directory.CreateDirectory(entry);
        File.WriteAllText(Path.Combine(entry, "values.xml"), "<values><value name=\"DisplayName\" type=\"string\">XRemote Desktop Beta</value></values>");

        // Tab then Return in the window titled exactly XRemote picks the second button, which the
        // assertions below treat as No.
        using (var asking = Start("mono", Setup, "--uninstall"))
        using (Start("xdotool", "search", "--sync", "--name", "^XRemote$", "key", "Tab", "Return"))
        {
            Assert.True(asking.WaitForExit(60000), "the question was not answered");
            Assert.Equal(0, asking.ExitCode);
        }
        Assert.True(File.Exists(Path.Combine(BuildDir, "xremote.exe")), "answered No, nothing is removed");
        Assert.True(Directory.Exists(entry));

        // The silent uninstall must leave notes.txt alone, delete the registry entry and put the
        // .previous shortcut back as XRemote.lnk.
        Assert.Equal(0, Run("--uninstall", "--silent"));
        Assert.Equal(["notes.txt"], Directory.GetFiles(BuildDir).Select(Path.GetFileName));
        Assert.False(Directory.Exists(entry));
        Assert.Equal("previous shortcut", File.ReadAllText(Path.Combine(home, "Desktop/XRemote.lnk")));
    }

    [Fact]
    public void FailureIsReportedWithoutAMessageBox()
    {
        // Extracting into a path that is an existing file must exit with 1 and still write
        // setup-error.txt under Root.
        var file = Path.Combine(home, "a-file");
        File.WriteAllText(file, "");
        Assert.Equal(1, Run("--extract-only", file));
        Assert.True(File.Exists(Path.Combine(Root, "setup-error.txt")));
    }
}
