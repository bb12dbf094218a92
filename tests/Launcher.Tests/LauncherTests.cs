/*
 * Tests the Launcher form and its static helpers, most of them against a fresh temp folder that
 * ExtractEmbeddedSource fills. UI facts show the form, click RedubButtons found by their text
 * anywhere in the control tree, and pump Application.DoEvents after each click. Script runs are
 * awaited by polling the RichTextBox log for "Operation complete" or "Operation failed", and the
 * log is cleared after each run. Facts that start the game kill every mcdub3remix process when
 * they end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ReDUB {
public class LauncherTests {
    /// <summary>
    /// Each call unpacks into a new GUID-named folder so facts share no files; the folder is left
    /// behind.
    /// </summary>
    static string Unpacked() {
        string root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        Launcher.ExtractEmbeddedSource(root);
        return root;
    }
    /// <summary>
    /// Depth-first search that checks each control before its children and returns the first match
    /// or null; a null text matches any Text, while "" matches only an empty Text.
    /// </summary>
    static T Find<T>(Control parent, string text) where T : Control {
        foreach (Control c in parent.Controls) {
            if (c is T && (text == null || c.Text == text)) return (T)c;
            T inner = Find<T>(c, text); if (inner != null) return inner;
        }
        return null;
    }
    static void Click(Launcher form, params string[] buttons) {
        // A missing button makes Find return null, so PerformClick throws and the fact fails;
        // DoEvents lets the click's handlers run before the next click.
        foreach (string text in buttons) { Find<RedubButton>(form, text).PerformClick(); Application.DoEvents(); }
    }
    /// <summary>Clicks through to a button that runs a script and returns the log once that run has ended.</summary>
    static string RunScript(Launcher form, params string[] buttons) {
        Click(form, buttons);
        // The first RichTextBox in the tree is taken to be the log.
        var log = Find<RichTextBox>(form, null);
        // On timeout the loop ends anyway and returns whatever the log holds, so the caller's
        // assertion fails instead of hanging.
        for (var end = DateTime.Now.AddMinutes(2); DateTime.Now < end && !Regex.IsMatch(log.Text, "Operation (complete|failed)");) {
            Application.DoEvents(); Thread.Sleep(20);
        }
        // Clearing makes a later RunScript on the same form match only the end of its own run.
        string text = log.Text; log.Clear(); return text;
    }
    static Launcher Shown(string root) { var form = new Launcher(root); form.Show(); Application.DoEvents(); return form; }
    static void EndGame() {
        // Kills processes by name, not only those the fact started, and waits for each to exit
        // before disposing it.
        foreach (Process game in Process.GetProcessesByName("mcdub3remix")) using (game) { game.Kill(); game.WaitForExit(); }
    }

    [Fact]
    public void StartUnpacksTheSourceAndOpensTheGamePage() {
        string root = Launcher.ResolveRoot();
        Assert.True(Launcher.IsSourceRoot(root));
        using (var form = Shown(root)) {
            Assert.True(Find<RedubButton>(form, "Game").Selected);
            Assert.NotNull(Find<Label>(form, "Not installed • Select Install to set up your own Xbox Remix disc."));
            Click(form, "Support");
            // The second log line on the Support page must name the resolved root.
            Assert.Equal("Installation folder: " + root, Find<RichTextBox>(form, null).Lines[1]);
        }
    }

    [Fact]
    public void SelfTestWritesItsLogInAnEmptyFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Only the Launcher assembly is copied into the otherwise empty folder, and it is started
        // with that folder as its working directory.
        File.Copy(typeof(Launcher).Assembly.Location, Path.Combine(folder, "Launcher.exe"));
        using (var process = Process.Start(new ProcessStartInfo("mono", "Launcher.exe --self-test") { WorkingDirectory = folder, UseShellExecute = false })) {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
        // The log path is relative to the folder, so the self-test must write its log beneath the
        // folder it was started from.
        Assert.True(File.Exists(Path.Combine(folder, "work-remix/logs/launcher-self-test.log")));
    }

    [Fact]
    public void ReunpackReplacesOnlyFilesUnchangedSinceTheLastUnpack() {
        string root = Unpacked(), manifest = Path.Combine(root, ".redub-source-manifest.txt");
        string build = Path.Combine(root, ".portable/Build.ps1"), shipped = File.ReadAllText(build);
        File.WriteAllText(build, "stale");
        string staleHash;
        using (var sha = System.Security.Cryptography.SHA256.Create())
            staleHash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(build))).Replace("-", "").ToLowerInvariant();
        // The manifest lines are a hash, a tab and a relative path. Giving Build.ps1 the hash of
        // its stale contents makes it look unchanged since the last unpack, so re-unpacking must
        // replace it. README.md is edited without a manifest change and must be kept, and the
        // deleted CMakeLists.txt must come back.
        File.WriteAllLines(manifest, File.ReadAllLines(manifest).Select(line => line.EndsWith("\t.portable/Build.ps1") ? staleHash + "\t.portable/Build.ps1" : line));
        File.WriteAllText(Path.Combine(root, "README.md"), "edited");
        File.Delete(Path.Combine(root, "CMakeLists.txt"));
        Launcher.ExtractEmbeddedSource(root);
        Assert.Equal(shipped, File.ReadAllText(build));
        Assert.Equal("edited", File.ReadAllText(Path.Combine(root, "README.md")));
        Assert.True(File.Exists(Path.Combine(root, "CMakeLists.txt")));
        // The stale hash must be gone, so the manifest entry was rewritten.
        Assert.DoesNotContain(staleHash, File.ReadAllText(manifest));
    }

    [Fact]
    public void SaveSettingKeepsPresetsAndLinkedKeysInStep() {
        string root = Unpacked(), settings = Path.Combine(root, "work-remix/build-windows-x86_64/dist/mcdub3remix_env.txt");
        using (var form = new Launcher(root)) {
            Assert.Equal("Install the game before saving settings.", Assert.Throws<IOException>(() => form.SaveSetting("MC3_GAMMA", "1.2")).Message);
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllLines(settings, new[] { "RECOMP_GL_SCALE=5", "MC3_GAMMA=1" });
            form.SaveSetting("MC3_GRAPHICS_PRESET", "1");
            // Preset 1 writes its fixed set of linked GL keys, replacing RECOMP_GL_SCALE=5 with
            // 1.5. Keys the preset does not touch stay first, and the preset key and its linked
            // keys follow.
            Assert.Equal(new[] { "MC3_GAMMA=1", "MC3_GRAPHICS_PRESET=1", "RECOMP_GL_SCALE=1.5", "RECOMP_GL_FXAA=1", "RECOMP_GL_ANISO=4", "RECOMP_GL_SHARPEN=0.25", "RECOMP_GL_VSYNC=0" }, File.ReadAllLines(settings));
            form.SaveSetting("RECOMP_GL_ANISO", "16");
            // Saving a linked key directly resets the preset to 0.
            Assert.Equal("0", form.ReadSetting("MC3_GRAPHICS_PRESET", null));
            Assert.Equal("16", form.ReadSetting("RECOMP_GL_ANISO", null));
            // After two saves the backup still holds the contents from before the first save.
            Assert.Equal(new[] { "RECOMP_GL_SCALE=5", "MC3_GAMMA=1" }, File.ReadAllLines(settings + ".launcher-backup"));
        }
    }

    [Fact]
    public void PreferencesChooseTheRendererDlssAndBypass() {
        string root = Unpacked(), preferences = Path.Combine(root, "launcher/preferences.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(preferences));
        File.WriteAllLines(preferences, new[] { "renderer=VULKAN", "dlssmode=ultra" });
        // The renderer value is read in lower case, and an unknown DLSS mode such as "ultra" reads
        // as Off.
        Assert.Equal("vulkan", Launcher.Renderer(root));
        Assert.Equal("Off", Launcher.DlssMode(root));
        Assert.Throws<ArgumentException>(() => Launcher.SetRenderer(root, "direct3d"));
        Launcher.SetDlssMode(root, "Balanced");
        // The second SetBypass leaves a single line. SetDlssMode replaced "dlssmode=ultra" in
        // place, so key names match without regard to case.
        Launcher.SetBypass(root, true); Launcher.SetBypass(root, true);
        Assert.Equal(new[] { "renderer=VULKAN", "DlssMode=Balanced", "BypassLauncher=1" }, File.ReadAllLines(preferences));
        Assert.True(Launcher.BypassEnabled(root));
        Assert.EndsWith("-DlssMode Balanced -PresentScene", Launcher.LaunchInfo(root).Arguments);

        string dist = Launcher.RendererDist(root);
        Assert.EndsWith("work-remix/build-windows-vulkan-experimental/dist", dist);
        Directory.CreateDirectory(dist); Directory.CreateDirectory(Path.Combine(root, "game-remix"));
        // "../../.." from the vulkan dist leads back to the root, so the disc image lands in
        // game-remix.
        foreach (string file in new[] { "mcdub3remix.exe", "SDL2.dll", "../../../game-remix/default.xbe" }) File.WriteAllText(Path.Combine(dist, file), "");
        // With vulkan and a DLSS mode set, the install is not ready until both DLSS DLLs are
        // present.
        Assert.False(Launcher.InstallationReady(root));
        foreach (string file in new[] { "redub_dlss.dll", "nvngx_dlss.dll" }) File.WriteAllText(Path.Combine(dist, file), "");
        Assert.True(Launcher.InstallationReady(root));
        Launcher.SetRenderer(root, "opengl");
        // opengl points at the x86_64 dist, where none of these files exist.
        Assert.False(Launcher.InstallationReady(root));
        Assert.EndsWith("work-remix/build-windows-x86_64/dist/mcdub3remix.exe", Launcher.LaunchInfo(root).FileName);

        Launcher.SetRenderer(root, "vulkan"); Launcher.SetDlssMode(root, "Quality");
        using (var form = Shown(root))
        using (var closeErrorBox = new System.Windows.Forms.Timer { Interval = 200 }) {
            Click(form, "Settings", "Graphics");
            Directory.CreateDirectory(preferences + ".tmp");
            // Every 200 ms the timer closes every form other than the launcher, so a modal error
            // box from the first "›" click cannot block the fact.
            closeErrorBox.Tick += delegate { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) box.Close(); };
            closeErrorBox.Start(); Click(form, "›"); closeErrorBox.Stop();
            Directory.Delete(preferences + ".tmp");
            Click(form, "›");
            // The mode moves only one step from Quality, so the failed click must leave the saved
            // mode unchanged.
            Assert.Equal("Balanced", Launcher.DlssMode(root));
        }
    }

    [Fact]
    public void ShouldBypassNeedsAReadyInstallAndNoOverride() {
        // The arguments are the bypass preference, the command line, an override flag and
        // readiness. "--PLAY" works in any case, while "--launcher", the override flag or an
        // install that is not ready each block the bypass.
        Assert.True(Launcher.ShouldBypass(true, new string[0], false, true));
        Assert.True(Launcher.ShouldBypass(false, new[] { "--PLAY" }, false, true));
        Assert.False(Launcher.ShouldBypass(false, new string[0], false, true));
        Assert.False(Launcher.ShouldBypass(true, new[] { "--play", "--launcher" }, false, true));
        Assert.False(Launcher.ShouldBypass(true, new string[0], true, true));
        Assert.False(Launcher.ShouldBypass(true, new[] { "--play" }, false, false));
    }

    [Fact]
    public void QuoteEscapesQuotesAndTheBackslashesBeforeThem() {
        // Backslashes are doubled when they end the string or come before a quote, the quote
        // itself is escaped, and other backslashes are kept: a\"b\c becomes "a\\\"b\c".
        Assert.Equal("\"D:\\folder with spaces\\\\\"", Launcher.Quote("D:\\folder with spaces\\"));
        Assert.Equal("\"a\\\\\\\"b\\c\"", Launcher.Quote("a\\\"b\\c"));
    }

    [Fact]
    public void InstallBuildsTheGameAndPlayStartsIt() {
        string root = Unpacked(), disc = Path.Combine(root, "disc");
        Directory.CreateDirectory(disc); File.WriteAllText(Path.Combine(disc, "default.xbe"), "xbe");
        using (var form = Shown(root)) {
            Click(form, "Install");
            // The disc path box is found as the first TextBox whose Text is empty.
            Find<TextBox>(form, "").Text = disc;
            Assert.EndsWith("Operation complete.\n", RunScript(form, "Install and build"));
            Assert.True(Launcher.InstallationReady(root));
            try {
                Click(form, "Game", "▶   Play");
                // The finally block kills the game even when the assertion fails.
                Assert.NotNull(Find<RedubButton>(form, "Game is running"));
            } finally { EndGame(); }
        }
    }

    [Fact]
    public void PlayWithVulkanAndOnlyTheDiscBuildsTheVulkanRenderer() {
        string root = Unpacked();
        Directory.CreateDirectory(Path.Combine(root, "game-remix")); File.WriteAllText(Path.Combine(root, "game-remix/default.xbe"), "xbe");
        Launcher.SetRenderer(root, "vulkan"); Launcher.SetDlssMode(root, "Performance");
        using (var form = Shown(root)) {
            // With only the disc image present and vulkan selected, Play must build before it can
            // start, so the fact waits for the build's log to end.
            Assert.EndsWith("Operation complete.\n", RunScript(form, "▶   Play"));
            Assert.True(Launcher.InstallationReady(root));
        }
    }

    [Fact]
    public void ScriptButtonsRunTheirScripts() {
        string root = Unpacked();
        Directory.CreateDirectory(Path.Combine(root, "game-remix")); File.WriteAllText(Path.Combine(root, "game-remix/default.xbe"), "xbe");
        using (var form = Shown(root)) {
            // Each run opens a page and clicks a script button; the asserted text must appear in
            // that script's log output.
            Assert.Contains("Operation complete.", RunScript(form, "Install", "Rebuild game code"));
            Assert.Contains("cmake: found", RunScript(form, "Install", "Check prerequisites"));
            Assert.Contains("Shortcut written", RunScript(form, "Game", "Add shortcut"));
            Assert.Contains("rumble at 100%", RunScript(form, "Settings", "Controls", "Test Xbox vibration"));
            // No assertion follows, so this click passes as long as it throws nothing.
            Click(form, "Support", "Read guide");
        }
    }
}
}
