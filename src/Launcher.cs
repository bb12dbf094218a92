/*
 * A desktop launcher that resolves its working folder (extracting embedded setup sources there if
 * needed), then either starts the game directly or opens one window with Game, Install, Settings,
 * Support and About pages. Each page switch goes through Page, which rebuilds the page area from
 * scratch; the play button, source box and log are single instances that are detached and
 * re-parented rather than recreated. Setup and build work runs as PowerShell scripts through Run,
 * one at a time, and their output streams into the log. The running process is held in job, which
 * also gates Play, window closing and the footer text. Game settings are key=value lines in an env
 * file inside the selected renderer's dist folder, and launcher choices (renderer, DlssMode,
 * bypass) live in launcher/preferences.ini; both files are rewritten through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ReDUB {
public sealed class Launcher : Form {
    /// <summary>
    /// Palette shared by every page; Bg and Rail also serve as backgrounds for labels and buttons
    /// so they blend with their host panels.
    /// </summary>
    static readonly Color Bg = Color.FromArgb(8, 13, 26);
    static readonly Color Rail = Color.FromArgb(5, 9, 18);
    static readonly Color Card = Color.FromArgb(15, 23, 42);
    static readonly Color Muted = Color.FromArgb(153, 165, 188);
    /// <summary>
    /// Installation folder from ResolveRoot; PathAt, the scripts' working directory and the
    /// preference helpers all resolve relative paths against it.
    /// </summary>
    readonly string root;
    readonly Label status = new Label();
    readonly TextBox source = new TextBox();
    readonly RichTextBox log = new RichTextBox();
    /// <summary>
    /// play, source and log are single instances reused across page rebuilds, which is why Page
    /// removes them from their parent before disposing the old page.
    /// </summary>
    readonly RedubButton play = new RedubButton { Primary = true }; readonly ProgressBar progress = new ProgressBar();
    /// <summary>
    /// Polls every 1500 ms so the play button and footer follow the game process starting or
    /// exiting outside the launcher.
    /// </summary>
    readonly Timer refresh = new Timer();
    /// <summary>
    /// The one script process Run allows at a time; non-null means work is in progress, and it is
    /// cleared on the UI thread when the process exits.
    /// </summary>
    Process job; readonly Panel content = new Panel();
    readonly List<RedubButton> navigation = new List<RedubButton>();
    /// <summary>
    /// Last Settings category shown, so the Settings nav button and preset changes reopen the same
    /// sub-page.
    /// </summary>
    string category = "Display";
    /// <summary>
    /// Toggled by the advanced buttons and kept for the window's life, so the expanded state
    /// survives ShowSettings rebuilds.
    /// </summary>
    bool advancedWheelSettings;
    bool advancedGraphicsSettings;

    /// <summary>
    /// Builds a two-by-two grid: a 220 px navigation rail and the page area on top, and a 38 px
    /// footer spanning both columns with status text and a marquee progress bar.
    /// </summary>
    public Launcher(string directory) { root = directory;
        Text = "Midnight Club 3: ReDUB"; Size = new Size(1200, 800); MinimumSize = new Size(1000, 700);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Bg; ForeColor = Color.FromArgb(235,239,247);
        Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220)); shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        Controls.Add(shell);
        var rail = new Panel { Dock = DockStyle.Fill, BackColor = Rail, Margin = Padding.Empty, Padding = new Padding(16) };
        shell.Controls.Add(rail, 0, 0);
        // Falls back to a red text title when LoadArt returns null; when it returns an image, the
        // logo's Disposed handler disposes that image along with the control.
        var mark = BrandPanel.LoadArt("logo.png");
            if (mark != null) {
                var logo = new PictureBox { Image = mark, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Rail,
                    AccessibleName = "Midnight Club 3 ReDUB logo", TabStop = false };
                logo.SetBounds(12, 24, 194, 84);
                logo.Disposed += delegate { mark.Dispose(); };
                rail.Controls.Add(logo);
            } else {
                var title = LabelAt("ReDUB", 25, true);
                title.SetBounds(16, 30, 188, 50);
                title.ForeColor = Color.FromArgb(245, 80, 96);
                rail.Controls.Add(title);
            }
        // The y values stack the three main nav buttons 62 px apart; Support and About go into a
        // bottom-docked panel so they stay at the rail's foot as the window resizes.
        Nav(rail, "Game", 132, delegate { ShowHome(); });
        Nav(rail, "Install", 194, delegate { ShowInstall(); });
        Nav(rail, "Settings", 256, delegate { ShowSettings(category); });
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 120 }; rail.Controls.Add(bottom);
        Nav(bottom, "Support", 4, delegate { ShowSupport(); });
        Nav(bottom, "About", 62, delegate { ShowAbout(); });
        content.Dock = DockStyle.Fill; content.Margin = Padding.Empty; shell.Controls.Add(content, 1, 0);
        var foot = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(14,22,39), Margin = Padding.Empty };
        shell.Controls.Add(foot, 0, 1); shell.SetColumnSpan(foot, 2);
        status.SetBounds(20, 9, 930, 22); status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        status.ForeColor = Muted; status.Font = new Font("Segoe UI", 9); foot.Controls.Add(status);
        progress.SetBounds(980, 12, 165, 14); progress.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        progress.Style = ProgressBarStyle.Marquee; progress.Visible = false; foot.Controls.Add(progress);
        source.BackColor = Card; source.ForeColor = ForeColor; source.BorderStyle = BorderStyle.FixedSingle; source.Font = Font;
        log.ReadOnly = true; log.BackColor = Rail; log.ForeColor = ForeColor; log.BorderStyle = BorderStyle.None;
        log.Font = new Font("Consolas", 9);
        // Play decides at click time: a ready install launches; a vulkan selection with disc files
        // imported runs the vulkan build script, adding -WithDLSS unless DlssMode is Off; anything
        // else opens Install.
        play.Click += delegate(object s, EventArgs e) {
            if (Ready()) PlayGame();
            else if (Renderer(root) == "vulkan" && File.Exists(PathAt("game-remix/default.xbe")))
                Run(".portable/Build-Vulkan-Experiment.ps1",
                    DlssMode(root) == "Off" ? new string[0] : new[] { "-WithDLSS" });
            else ShowInstall();
        };
        Append("ReDUB launcher ready. Setup, checks and build output appear here.");
        Append("Installation folder: " + root);
        ShowHome();
        // UpdateStatus runs once right away below and then on every tick.
        refresh.Interval = 1500; refresh.Tick += delegate { UpdateStatus(); }; refresh.Start();
        UpdateStatus();
        // Cancels any close attempt while job's process is still alive and tells the user to wait;
        // once it exits, closing works again.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (job != null && !job.HasExited) {
                MessageBox.Show(this, "Setup is still running. Leave ReDUB open until it finishes.", "Setup in progress");
                e.Cancel = true;
            }
        };
    }
    /// <summary>
    /// Label factory used for all text; AutoEllipsis truncates overflowing text within the bounds
    /// the caller sets. Each call creates a new Font.
    /// </summary>
    static Label LabelAt(string text, float size, bool bold) {
        return new Label { Text = text, Font = new Font("Segoe UI", size, bold?FontStyle.Bold:FontStyle.Regular),
            ForeColor = Color.FromArgb(230,235,245), BackColor = Color.Transparent, AutoEllipsis = true };
    }
    /// <summary>
    /// Tag stores the title so Page can mark as selected the button whose title equals the page
    /// name; every nav button is kept in navigation for that purpose.
    /// </summary>
    void Nav(Control host, string title, int y, Action action) {
        var button = new RedubButton { Text = title, Tag = title, BackColor = Rail };
        button.SetBounds(0, y, 188, 52);
        button.Click += delegate { action(); }; host.Controls.Add(button);
        navigation.Add(button);
    }
    /// <summary>
    /// Clears the page area before a new page is built. The shared play, source and log controls
    /// are detached first, because disposing content's children would dispose them too and later
    /// pages could not reuse them. Selection highlight is recomputed for all nav buttons by
    /// comparing Tag with name.
    /// </summary>
    void Page(string name) {
        if (play.Parent != null) play.Parent.Controls.Remove(play);
        if (source.Parent != null) source.Parent.Controls.Remove(source);
        if (log.Parent != null) log.Parent.Controls.Remove(log);
        foreach (Control c in content.Controls.Cast<Control>().ToArray()) c.Dispose();
        content.Controls.Clear();
        foreach (RedubButton button in navigation) {
            button.Selected = (string)button.Tag == name;
            button.Invalidate();
        }
    }
    /// <summary>
    /// Button factory whose action runs inside a catch that shows the exception message in an error
    /// box, so helpers such as Build, Open and Run can simply throw to report a problem.
    /// </summary>
    RedubButton ButtonAt(Control parent, string text, int x, int y, int width, Action action, bool primary = false) {
        var b = new RedubButton { Text = text, Primary = primary }; b.SetBounds(x, y, width, 42);
        b.Click += delegate {
            try { action(); } catch(Exception ex) { MessageBox.Show(this, ex.Message, "ReDUB", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        parent.Controls.Add(b); return b;
    }
    /// <summary>
    /// Common page frame: calls Page, then adds a scrolling padded panel with a large title and a
    /// muted help line, and returns the panel for the caller to fill.
    /// </summary>
    Panel Standard(string name, string title, string help) {
        Page(name);
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(36), AutoScroll = true };
        content.Controls.Add(panel);
        var h = LabelAt(title, 24, true); h.SetBounds(36, 30, 800, 48); panel.Controls.Add(h);
        var p = LabelAt(help, 10, false); p.ForeColor = Muted; p.SetBounds(38, 83, 790, 48);
        p.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; panel.Controls.Add(p);
        return panel;
    }
    bool Ready() { return InstallationReady(root); }
    /// <summary>
    /// Any process named mcdub3remix counts, whether or not this launcher started it; the Process
    /// objects are disposed at once because only the count is needed.
    /// </summary>
    bool GameRunning() {
        Process[] running = Process.GetProcessesByName("mcdub3remix");
        bool any = running.Length > 0;
        foreach (Process process in running) process.Dispose();
        return any;
    }
    /// <summary>
    /// Home layout: brand art fills the top row, and a 240 px bottom row holds the status labels on
    /// the left and a 296 px button column on the right.
    /// </summary>
    void ShowHome() {
        Page("Game"); var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = Padding.Empty, Margin = Padding.Empty };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 240));
        content.Controls.Add(panel);
        panel.Controls.Add(new BrandPanel { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(36,0,36,0), ColumnCount = 2, RowCount = 1 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 296));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.Controls.Add(body, 0, 1);
        var left = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Bg };
        body.Controls.Add(left,0,0);
        var state = LabelAt(Ready()?"●  INSTALLED  /  WINDOWS x64":"○  NOT INSTALLED", 9, true);
        state.ForeColor = Ready()?Color.FromArgb(84,210,165):Muted; state.SetBounds(0,24,360,24); left.Controls.Add(state);
        var title = LabelAt("Midnight Club 3: ReDUB", 23, true); title.SetBounds(0,58,360,48); left.Controls.Add(title);
        var subtitle = LabelAt("DUB Edition Remix, rebuilt for PC.", 10, false); subtitle.ForeColor = Muted; subtitle.SetBounds(0,112,360,30); left.Controls.Add(subtitle);
        // Keeps the left labels as wide as the panel minus 16 px (at least 1) and shrinks the
        // title from 23 to 20 pt when the panel is under 440 px wide; the old Font is replaced and
        // disposed only when the size actually changes, so repeated Layout events do not churn
        // fonts.
        Action sizeLabels = delegate { foreach (Control c in left.Controls) c.Width = Math.Max(1, left.ClientSize.Width - 16);
            float size = left.ClientSize.Width < 440 ? 20 : 23; if (Math.Abs(title.Font.Size - size) > .1f) { Font old = title.Font; title.Font = new Font("Segoe UI", size, FontStyle.Bold); old.Dispose(); } };
        left.SizeChanged += delegate { sizeLabels(); }; left.Layout += delegate { sizeLabels(); }; sizeLabels();
        var right = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Bg }; body.Controls.Add(right,1,0);
        // Text set here is provisional; UpdateStatus at the end of this method overwrites it with
        // the running or ready state.
        play.Text = Ready()?"▶   Play":"↓   Install"; play.SetBounds(0,22,288,58); right.Controls.Add(play);
        ButtonAt(right,"Verify setup",0,92,140,delegate{ Run(".portable/Build.ps1","-Mode","Doctor"); });
        ButtonAt(right,"Repair",148,92,140,delegate{ ShowInstall(); });
        // Opens the dist folder of whichever renderer is selected; Open throws if that folder does
        // not exist, which ButtonAt turns into a message.
        ButtonAt(right,"Game folder",0,146,140,delegate{ Open(RendererDist(root)); });
        ButtonAt(right,"Add shortcut",148,146,140,delegate{ Run(".portable/Build-Launcher.ps1","-ShortcutsOnly"); });
        UpdateStatus();
    }
    void ShowInstall() {
        var p = Standard("Install", "Install ReDUB", "Files and builds stay beside this launcher. Import your own original Xbox DUB Edition Remix disc.");
        // The card is at least 600 px wide and otherwise spans the page width minus the 36 px
        // padding on both sides.
        var card = new Panel { BackColor = Card, Location = new Point(36,146), Size = new Size(Math.Max(600, content.Width - 72), 330), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; p.Controls.Add(card);
        var h = LabelAt(Ready()?"Your installation is ready":"Choose your game source", 17, true); h.SetBounds(24,20,700,40); card.Controls.Add(h);
        var hint = LabelAt(Ready()? "Build / Repair reuses your installed disc files. No import is needed." : "Select an original Xbox Remix ISO or complete extracted folder. PS2 and Switch files are not supported.", 10, false); hint.ForeColor = Muted; hint.SetBounds(24,65,720,50); card.Controls.Add(hint);
        // source is the shared field, so a path chosen earlier is still in the box when the user
        // comes back to this page.
        source.SetBounds(24,125,card.Width-48,30); source.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; card.Controls.Add(source);
        ButtonAt(card,"Choose ISO",24,173,164,delegate { using (var d = new OpenFileDialog { Filter = "Xbox disc image (*.iso)|*.iso", Title = "Choose Xbox Remix disc" }) if (d.ShowDialog(this) == DialogResult.OK) source.Text = d.FileName; });
        ButtonAt(card,"Choose folder",200,173,164,delegate { using (var d = new FolderBrowserDialog { Description = "Extracted Xbox Remix folder" }) if (d.ShowDialog(this) == DialogResult.OK) source.Text = d.SelectedPath; });
        // Build(false) runs a normal build; the Rebuild button below passes true, which only
        // changes the -Mode argument sent to Build.ps1.
        ButtonAt(card,Ready()?"Build / Repair":"Install and build",24,246,270,delegate { Build(false); },true);
        var note = LabelAt("The first setup downloads missing tools and builds the port locally.\nUse a writable folder. Save and close the game before installing a build.", 10, false); note.ForeColor = Muted; note.SetBounds(38,504,800,70); p.Controls.Add(note);
        ButtonAt(p,"Rebuild game code",36,600,210,delegate { Build(true); });
        ButtonAt(p,"Check prerequisites",260,600,210,delegate { Run(".portable/Build.ps1","-Mode","Doctor"); });
    }
    /// <summary>
    /// Every change that alters which rows appear (category buttons, advanced toggles, renderer,
    /// DLSS, preset, wheel) rebuilds the whole page through this method instead of patching
    /// controls. y is the running vertical position that each row helper advances.
    /// </summary>
    void ShowSettings(string cat) {
        category = cat;
        var p = Standard("Settings", "Settings", cat == "Launcher" ? "Launcher behavior applies the next time you open ReDUB." : "Changes are saved for the next launch. Close the game before changing game settings here.");
        string[] names = new[] { "Display", "Graphics", "Controls", "Music", "Diagnostics", "Launcher" };
        // c is copied into a loop-local, so each delegate captures its own category name rather
        // than the shared loop variable.
        for (int i=0;i<names.Length;i++) { string c=names[i]; var button=ButtonAt(p,c,36,145+i*58,160,delegate { ShowSettings(c); }); button.Selected=c==cat; }
        // The card follows the window size only down to 510 by 420 px; below that it scrolls.
        var card = new Panel { BackColor = Card, Location = new Point(220,145), Size = new Size(Math.Max(510, content.Width-256), Math.Max(420, content.Height-185)), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoScroll = true };
        p.Controls.Add(card);
        var title = LabelAt(cat, 17, true); title.SetBounds(24,20,480,38); card.Controls.Add(title);
        int y = 84;
        if (cat == "Display") {
            // Each Choice maps display labels to the raw values written to the env file; the last
            // argument is what is shown when the key is missing.
            Choice(card,ref y,"Window mode","MC3_FULLSCREEN", new[] {"Windowed","Borderless fullscreen","Exclusive fullscreen"},new[] {"0","1","2"},"0");
            Choice(card,ref y,"Resolution","MC3_RESOLUTION", new[] {"Automatic","1280 × 720","1600 × 900","1920 × 1080","2560 × 1440","3840 × 2160"},new[] {"auto","1280x720","1600x900","1920x1080","2560x1440","3840x2160"},"auto");
            Choice(card,ref y,"VSync","RECOMP_GL_VSYNC", new[] {"Off","On","Adaptive"},new[] {"0","1","-1"},"0");
            Choice(card,ref y,"Gamma","MC3_GAMMA", new[] {"0.8","0.9","1.0","1.1","1.2","1.3","1.4"},new[] {"0.8","0.9","1","1.1","1.2","1.3","1.4"},"1");
            Choice(card,ref y,"Brightness","MC3_BRIGHTNESS", new[] {"80%","85%","90%","95%","100%","105%","110%","115%","120%"},new[] {"0.8","0.85","0.9","0.95","1","1.05","1.1","1.15","1.2"},"1");
            var note=LabelAt("Resolution sets the window size or exclusive fullscreen display mode.\nBorderless fullscreen uses your desktop resolution. Render scale is separate.", 10, false); note.ForeColor=Muted; note.SetBounds(24,y+8,Math.Max(400,card.Width-48),72); note.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; card.Controls.Add(note);
        }
        // Renderer and DLSS rows come first, so the Graphics rows below start beneath them.
        if (cat=="Graphics") RendererChoice(card,ref y);
        if (cat == "Graphics") {
            Choice(card,ref y,"Preset","MC3_GRAPHICS_PRESET", new[] {"Custom","Performance","Balanced","Quality"},new[] {"0","1","2","3"},"0");
            // Render scale and anti-aliasing rows are left out only when the renderer is vulkan
            // and DlssMode is not Off.
            if (Renderer(root) != "vulkan" || DlssMode(root) == "Off")
                Choice(card,ref y,"Render scale","RECOMP_GL_SCALE",new[]{"1×","1.5×","2×","3×","5×"},new[]{"1","1.5","2","3","5"},"2");
            Choice(card,ref y,"HUD texture quality","RECOMP_GL_UI_SCALE",new[]{"1×","2×","3×","5×"},new[]{"1","2","3","5"},"2");
            if (Renderer(root) != "vulkan" || DlssMode(root) == "Off")
                Choice(card,ref y,"Anti-aliasing","RECOMP_GL_FXAA", new[] {"Off","FXAA Low","FXAA","FXAA High"},new[] {"0","2","1","3"},"1");
            Choice(card,ref y,"Texture filtering","RECOMP_GL_ANISO", new[] {"1×","4×","16×"},new[] {"1","4","16"},"16");
            Choice(card,ref y,"Sharpening","RECOMP_GL_SHARPEN", new[] {"Off","25%","50%","75%","100%"},new[] {"0","0.25","0.5","0.75","1"},"0.5");
        }
        if (cat == "Graphics") {
            // Flipping the flag and re-entering ShowSettings is what shows or hides the frame
            // queue row; y is advanced by hand because ButtonAt does not touch it.
            ButtonAt(card,advancedGraphicsSettings?"Hide advanced graphics":"Advanced graphics  ›",24,y,280,
                delegate { advancedGraphicsSettings = !advancedGraphicsSettings; ShowSettings("Graphics"); });
            y += 58;
            if (advancedGraphicsSettings) {
                Choice(card,ref y,"Frame queue","RECOMP_GL_QUEUE_FRAMES",
                    new[]{"1 frame (lower latency)","2 frames (default)"},
                    new[]{"1","2"},"2");
            }
        }
        if (cat == "Controls") {
            Choice(card,ref y,"Controller vibration","MC3_RUMBLE_STRENGTH",
                new[]{"Off","50%","75%","100%","125%","150%"},
                new[]{"0","50","75","100","125","150"},"100");
            ButtonAt(card,"Test Xbox vibration",24,y,220,
                delegate { Run("tools/windows/Test-ControllerVibration.ps1"); });
            y += 62;
            Choice(card,ref y,"Steering wheel support","MC3_WHEEL",new[]{"Off","On"},new[]{"0","1"},"0");
            // Wheel rows appear only when the saved MC3_WHEEL value is 1; Choice rebuilds the
            // Controls page after MC3_WHEEL changes, so this check runs again.
            if (ReadSetting("MC3_WHEEL","0") == "1") {
                Choice(card,ref y,"Wheel rumble","MC3_WHEEL_RUMBLE",
                    new[]{"Off","50%","75%","100%","125%","150%"},
                    new[]{"0","50","75","100","125","150"},"100");
                ButtonAt(card,advancedWheelSettings?"Hide advanced wheel mapping":"Advanced wheel mapping  ›",24,y,280,
                    delegate { advancedWheelSettings = !advancedWheelSettings; ShowSettings("Controls"); });
                y += 58;
                if (advancedWheelSettings) {
                    Choice(card,ref y,"Wheel device","MC3_WHEEL_DEVICE",
                        new[]{"Auto detect","Device 0","Device 1","Device 2","Device 3","Device 4","Device 5","Device 6","Device 7"},
                        new[]{"auto","0","1","2","3","4","5","6","7"},"auto");
                    Choice(card,ref y,"Steering axis","MC3_WHEEL_STEER_AXIS",
                        new[]{"Axis 0","Axis 1","Axis 2","Axis 3"},new[]{"0","1","2","3"},"0");
                    Choice(card,ref y,"Throttle axis","MC3_WHEEL_THROTTLE_AXIS",
                        new[]{"Axis 0","Axis 1","Axis 2","Axis 3","Axis 4","Axis 5","Axis 6","Axis 7"},
                        new[]{"0","1","2","3","4","5","6","7"},"1");
                    Choice(card,ref y,"Brake axis","MC3_WHEEL_BRAKE_AXIS",
                        new[]{"Axis 0","Axis 1","Axis 2","Axis 3","Axis 4","Axis 5","Axis 6","Axis 7"},
                        new[]{"0","1","2","3","4","5","6","7"},"2");
                    Choice(card,ref y,"Invert steering","MC3_WHEEL_STEER_INVERT",
                        new[]{"No","Yes"},new[]{"0","1"},"0");
                    Choice(card,ref y,"Invert throttle","MC3_WHEEL_THROTTLE_INVERT",
                        new[]{"No","Yes"},new[]{"0","1"},"0");
                    Choice(card,ref y,"Invert brake","MC3_WHEEL_BRAKE_INVERT",
                        new[]{"No","Yes"},new[]{"0","1"},"0");
                    // The percentage labels map to the raw values 655, 1638 and 3276 written to
                    // the file; the default selects the 5% entry.
                    Choice(card,ref y,"Wheel deadzone","MC3_WHEEL_DEADZONE",
                        new[]{"0%","2%","5%","10%"},new[]{"0","655","1638","3276"},"1638");
                }
            }
            var note=LabelAt("Xbox controllers use Windows gamepad support. Wheel compatibility depends on the model and its SDL input mapping. Rumble requires device support; full force-feedback steering is not included.",10,false);
            note.ForeColor=Muted; note.SetBounds(24,y+8,Math.Max(400,card.Width-48),64); note.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; card.Controls.Add(note);
        }
        if (cat == "Music") {
            Choice(card,ref y,"PC Music while driving","MC3_PC_MUSIC",new[]{"Off","On"},new[]{"0","1"},"0");
            Choice(card,ref y,"Song display","MC3_PC_MUSIC_HUD",new[]{"Overlay","Radio + fallback"},new[]{"0","1"},"1");
            Choice(card,ref y,"Player volume","MC3_PC_MUSIC_VOLUME",
                new[]{"Mute","10%","20%","30%","40%","50%","60%","70%","80%","90%","100%"},
                new[]{"0","10","20","30","40","50","60","70","80","90","100"},"100");
            var note=LabelAt("Uses built-in Windows media controls with supported players/services\nsuch as YouTube Music, Spotify and Pandora. No login is needed in ReDUB.\nMusic plays directly from your PC; ReDUB reads track info and controls\nsupported players. D-pad left/right requests track changes while driving.",10,false);
            note.ForeColor=Muted; note.SetBounds(24,y+10,Math.Max(400,card.Width-48),130); note.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; card.Controls.Add(note);
        }
        if (cat=="Diagnostics") {
            Choice(card,ref y,"FPS / frame time","MC3_FPS_OVERLAY",new[]{"Off","On"},new[]{"0","1"},"0");
            ButtonAt(card,"Open logs",24,y+12,190,delegate{Open("work-remix/logs");});
            ButtonAt(card,"Check setup",230,y+12,190,delegate{Run(".portable/Build.ps1","-Mode","Doctor");});
        }
        if (cat=="Launcher") {
            var skip=LabelAt("Skip launcher on startup",10,false); skip.SetBounds(24,y,270,38); card.Controls.Add(skip);
            // ButtonAt receives an empty action here; the real handler is added below with its own
            // catch and message title. RendererChoice uses the same pattern.
            var toggle=ButtonAt(card,BypassEnabled(root)?"On":"Off",Math.Max(245,card.Width-270),y-4,244,delegate{});
            toggle.Anchor=AnchorStyles.Top|AnchorStyles.Right;
            // The label is refreshed by reading the preference back, so it shows what was actually
            // saved.
            toggle.Click += delegate { try { SetBypass(root,!BypassEnabled(root)); toggle.Text=BypassEnabled(root)?"On":"Off"; } catch(Exception ex){ MessageBox.Show(this,ex.Message,"Could not save launcher setting"); } };
            var note=LabelAt("When enabled, opening ReDUB starts the installed game directly.\n\nHold Shift while opening ReDUB, or use Open ReDUB Launcher.cmd,\nto return to this launcher. Missing game files always show setup.",10,false); note.ForeColor=Muted; note.SetBounds(24,y+70,Math.Max(400,card.Width-48),130); note.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; card.Controls.Add(note);
        }
    }
    /// <summary>
    /// Adds the Graphics API, DLSS on/off and DLSS mode rows plus their notes, advancing y by 64 +
    /// 48 + 56 + 54 + 46 = 268 px in total.
    /// </summary>
    void RendererChoice(Control card,ref int y) {
        var label=LabelAt("Graphics API",10,false);
        label.SetBounds(24,y,200,38); card.Controls.Add(label);
        var value=ButtonAt(card,Renderer(root)=="vulkan"?"Vulkan":"OpenGL",Math.Max(245,card.Width-270),y-4,244,delegate {});
        value.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        value.Click += delegate {
            try {
                // Renderer changes are refused while the game runs; after saving, the page is
                // rebuilt because the rows below depend on Renderer and DlssMode, and UpdateStatus
                // refreshes the footer.
                if (GameRunning()) { MessageBox.Show(this,"Save and close the game before changing renderer settings.","Game is running"); return; }
                SetRenderer(root, Renderer(root) == "vulkan" ? "opengl" : "vulkan");
                ShowSettings("Graphics"); UpdateStatus();
            }
            catch(Exception ex){ MessageBox.Show(this,ex.Message,"Could not save renderer"); }
        };
        y += 64;
        var note=LabelAt("OpenGL and Vulkan share Career profiles. Missing renderer files are built automatically when you choose Play.",9,false);
        note.ForeColor=Muted; note.SetBounds(24,y,Math.Max(400,card.Width-48),40);
        note.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; card.Controls.Add(note);
        y += 48;
        var dlssLabel=LabelAt("DLSS Super Resolution",10,false);
        dlssLabel.SetBounds(24,y,220,38); card.Controls.Add(dlssLabel);
        var dlssValue=ButtonAt(card,DlssMode(root)!="Off"?"On":"Off",Math.Max(245,card.Width-270),y-4,244,delegate {});
        dlssValue.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        // The DLSS toggle is only clickable with vulkan selected; turning it on always stores
        // Quality.
        dlssValue.Enabled = Renderer(root)=="vulkan";
        dlssValue.Click += delegate {
            try {
                if (GameRunning()) { MessageBox.Show(this,"Save and close the game before changing graphics settings.","Game is running"); return; }
                SetDlssMode(root, DlssMode(root) != "Off" ? "Off" : "Quality");
                dlssValue.Text = DlssMode(root) != "Off" ? "On" : "Off"; UpdateStatus();
                ShowSettings("Graphics");
            } catch(Exception ex){ MessageBox.Show(this,ex.Message,"Could not save DLSS mode"); }
        };
        y += 56;
        var modeLabel=LabelAt("DLSS mode",10,false);
        modeLabel.SetBounds(24,y,220,38); card.Controls.Add(modeLabel);
        int modeAt=Math.Max(245,card.Width-270);
        // When DlssMode is Off it is not in modes, so IndexOf gives -1 and the label falls back to
        // Quality.
        string[] modes={"Quality","Balanced","Performance"}; int modeIndex=Array.IndexOf(modes,DlssMode(root));
        if(modeIndex<0) modeIndex=0;
        var modeValue=LabelAt(modes[modeIndex],10,true);
        modeValue.SetBounds(modeAt+42,y-4,160,40); modeValue.TextAlign=ContentAlignment.MiddleCenter;
        modeValue.Anchor=AnchorStyles.Top|AnchorStyles.Right; card.Controls.Add(modeValue);
        // Steps cyclically through the three modes; from Quality (index 0) with delta -1: (0 - 1 +
        // 3) % 3 = 2, Performance. Adding modes.Length keeps the sum non-negative before the
        // modulo. modeIndex changes only after SetDlssMode succeeds.
        Action<int> modeChange=delegate(int delta){
            try{
                if(GameRunning()){MessageBox.Show(this,"Save and close the game before changing DLSS mode.","Game is running");return;}
                int next=(modeIndex+delta+modes.Length)%modes.Length;
                SetDlssMode(root,modes[next]); modeIndex=next;
                modeValue.Text=modes[modeIndex]; UpdateStatus();
            }catch(Exception ex){MessageBox.Show(this,ex.Message,"Could not save DLSS mode");}
        };
        var modeMinus=ButtonAt(card,"‹",modeAt,y-4,38,delegate{modeChange(-1);});
        var modePlus=ButtonAt(card,"›",modeAt+206,y-4,38,delegate{modeChange(1);});
        modeMinus.Anchor=modePlus.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        // Both arrows are disabled unless vulkan is selected and DLSS is on, so mode steps are
        // only offered in that state.
        modeMinus.Enabled=modePlus.Enabled=Renderer(root)=="vulkan"&&DlssMode(root)!="Off";
        y += 54;
        var modeNote=LabelAt("DLSS mode sets internal resolution and reconstructs edges. Quality favors detail; Balanced and Performance render fewer pixels. Requires an NVIDIA RTX GPU.",9,false);
        modeNote.ForeColor=Muted; modeNote.SetBounds(24,y,Math.Max(400,card.Width-48),40);
        modeNote.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; card.Controls.Add(modeNote);
        y += 46;
    }
    /// <summary>
    /// Adds one labelled stepper row: the current value sits between ‹ and › buttons, every step
    /// saves immediately, and y advances by 62.
    /// </summary>
    void Choice(Control host,ref int y,string name,string key,string[] labels,string[] vals,string fallback) {
        var label=LabelAt(name,10,false); label.SetBounds(24,y,220,38); host.Controls.Add(label);
        int x=Math.Max(245,host.Width-270);
        // Lookup first tries an exact string match against vals; failing that, numbers are
        // compared within 0.001, so a stored "1.0" still selects the "1" entry of Gamma. Anything
        // unmatched shows the first entry without writing it to the file.
        string current=ReadSetting(key,fallback); int ix=Array.IndexOf(vals,current);
        double currentNumber;
        if(ix<0&&double.TryParse(current,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out currentNumber))
            for(int stepIndex=0;stepIndex<vals.Length;stepIndex++) { double stepValue; if(double.TryParse(vals[stepIndex],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out stepValue)&&Math.Abs(stepValue-currentNumber)<.001) ix=stepIndex; }
        if(ix<0) ix=0;
        var value=LabelAt(labels[ix],10,true); value.SetBounds(x+42,y-4,160,40);
        value.TextAlign=ContentAlignment.MiddleCenter; value.Anchor=AnchorStyles.Top|AnchorStyles.Right; host.Controls.Add(value);
        // ix is captured and updated, so consecutive clicks step from the last saved value. With
        // five values at index 0, delta -1 gives (0 - 1 + 5) % 5 = 4, wrapping to the last entry.
        Action<int> change=delegate(int delta){
            try {
                if(GameRunning()) { MessageBox.Show(this,"Save and close the game first. In-game Port Options can apply live changes.","Game is running"); return; }
                int next=(ix+delta+vals.Length)%vals.Length;
                SaveSetting(key,vals[next]); ix=next; value.Text=labels[ix];
                // A preset change rewrites several other keys in SaveSetting, so the page is
                // rebuilt to show them; a wheel toggle rebuilds Controls to add or drop the wheel
                // rows.
                if(key=="MC3_GRAPHICS_PRESET") ShowSettings(category);
                else if(key=="MC3_WHEEL") ShowSettings("Controls");
            } catch(Exception ex) { MessageBox.Show(this,ex.Message,"Could not save settings",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        };
        var minus=ButtonAt(host,"‹",x,y-4,38,delegate{change(-1);});
        minus.Anchor=AnchorStyles.Top|AnchorStyles.Right; minus.AccessibleName="Decrease "+name;
        var plus=ButtonAt(host,"›",x+206,y-4,38,delegate{change(1);});
        plus.Anchor=AnchorStyles.Top|AnchorStyles.Right; plus.AccessibleName="Increase "+name; y += 62;
    }
    /// <summary>
    /// Prefers the env file in the selected renderer's dist folder and otherwise returns the OpenGL
    /// build's path, whether or not that file exists; callers check existence themselves.
    /// </summary>
    string SettingsPath() { string p=Path.Combine(RendererDist(root),"mcdub3remix_env.txt"); return File.Exists(p)?p:PathAt("work-remix/build-windows-x86_64/dist/mcdub3remix_env.txt"); }
    /// <summary>
    /// Returns the text after the first line whose trimmed form starts with key= (case-sensitive);
    /// a missing file or key gives fallback. The file is checked and read again on every call.
    /// </summary>
    public string ReadSetting(string key,string fallback) {
        if(!File.Exists(SettingsPath())) return fallback;
        foreach(string line in File.ReadAllLines(SettingsPath())) { string t=line.Trim(); if(t.StartsWith(key+"=",StringComparison.Ordinal)) return t.Substring(key.Length+1).Trim(); }
        return fallback;
    }
    /// <summary>
    /// A preset other than 0 expands into five dependent keys: 1 gives scale 1.5, FXAA 1, aniso 4,
    /// sharpen 0.25, vsync 0; 2 gives 2, 1, 16, 0.5, 0; 3 gives 3, 1, 16, 0.5, 1. Editing any of
    /// those five keys directly resets the preset to 0. The file must already exist.
    /// </summary>
    public void SaveSetting(string key,string value) {
        string p=SettingsPath();
        if(!File.Exists(p)) throw new IOException("Install the game before saving settings.");
        var edits=new Dictionary<string,string>(); edits[key]=value;
        if(key=="MC3_GRAPHICS_PRESET" && value!="0") {
            int preset=int.Parse(value);
            edits["RECOMP_GL_SCALE"]=preset==3?"3":preset==1?"1.5":"2";
            edits["RECOMP_GL_FXAA"]="1";
            edits["RECOMP_GL_ANISO"]=preset==1?"4":"16";
            edits["RECOMP_GL_SHARPEN"]=preset==1?"0.25":"0.5";
            edits["RECOMP_GL_VSYNC"]=preset==3?"1":"0";
        } else if(new[]{"RECOMP_GL_SCALE","RECOMP_GL_FXAA","RECOMP_GL_ANISO","RECOMP_GL_SHARPEN","RECOMP_GL_VSYNC"}.Contains(key)) {
            edits["MC3_GRAPHICS_PRESET"]="0";
        }
        // All existing lines for edited keys are dropped and the new pairs appended at the end, so
        // each edited key ends up with exactly one line while other lines keep their order.
        var lines=File.ReadAllLines(p).Where(line=>!edits.Keys.Any(k=>line.TrimStart().StartsWith(k+"=",StringComparison.Ordinal))).ToList();
        foreach(var edit in edits) lines.Add(edit.Key+"="+edit.Value);
        // The backup is copied only when none exists, so it keeps the file as it was before the
        // launcher's first edit. New content is written to a temporary file and swapped in with
        // File.Replace, encoded as UTF-8 without a byte order mark.
        string backup=p+".launcher-backup"; if(!File.Exists(backup)) File.Copy(p,backup);
        string temporary=p+".launcher-tmp"; File.WriteAllLines(temporary,lines,new UTF8Encoding(false));
        File.Replace(temporary,p,null); Append("Saved "+key+". Applies next launch.");
    }
    /// <summary>
    /// The Support page hosts the shared log box, which is why Run switches here before starting
    /// most scripts.
    /// </summary>
    void ShowSupport() { var p=Standard("Support","Support & activity","Local build and setup output. Your game and saves are never uploaded."); ButtonAt(p,"Open log folder",36,140,190,delegate{Open("work-remix/logs");}); ButtonAt(p,"Check setup",240,140,190,delegate{Run(".portable/Build.ps1","-Mode","Doctor");}); ButtonAt(p,"Read guide",444,140,190,delegate{Open("README.md");}); log.SetBounds(36,205,Math.Max(600,content.Width-72),Math.Max(280,content.Height-245)); log.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; p.Controls.Add(log); }
    void ShowAbout() { var p=Standard("About","Midnight Club 3: ReDUB","A Windows-focused community edition of the original Xbox DUB Edition Remix."); var text=LabelAt("Built on mcdub3-nx and xboxrecomp.\n\nNative Port Options, independent HUD quality, PC Music integration,\nand targeted controller, menu and GPU stability fixes.\n\nOriginal 30 FPS simulation\n\nNo game data is included. Use your own supported Xbox Remix disc.\nNot affiliated with Rockstar Games, Take-Two or Microsoft.\n\nLauncher design reference: SafeHouse by SampleAuthor and contributors.\nReDUB uses its own implementation and branding.",11,false); text.SetBounds(38,150,790,330); p.Controls.Add(text); ButtonAt(p,"Features & credits",36,510,230,delegate{Open("README.md");}); }
    /// <summary>
    /// Converts the forward slashes used throughout this class to the platform separator before
    /// joining with root.
    /// </summary>
    string PathAt(string p) { return Path.Combine(root, p.Replace('/',Path.DirectorySeparatorChar)); }
    /// <summary>
    /// Derives the play button and footer from job, the running game, Ready and whether
    /// game-remix/default.xbe exists. Play is enabled whenever no script and no game is running;
    /// its text also reads Play for a vulkan selection with disc files, matching the click
    /// handler's build branch.
    /// </summary>
    void UpdateStatus() {
        bool running=GameRunning(); bool remixBuilt=File.Exists(PathAt("game-remix/default.xbe"));
        play.Enabled = job == null && !running;
        play.Text = running ? "Game is running" : (Ready() || (Renderer(root)=="vulkan" && remixBuilt)) ? "▶   Play" : "↓   Install";
        string gameState = Renderer(root)=="vulkan" ? (DlssMode(root)!="Off" ? "Vulkan • DLSS "+DlssMode(root) : "Vulkan • Native") : "OpenGL • Native";
        // Priority order: running script, running game, ready, disc files present, not installed;
        // the first condition that holds picks the text.
        status.Text = job!=null ? "Working — setup progress is in Support." : running ? "Game is running • Save and close before changing launcher settings or installing builds." : Ready() ? "Ready to play • "+gameState+" • shared Career saves" : remixBuilt ? "Game files found • choose Play to finish setup" : "Not installed • Select Install to set up your own Xbox Remix disc.";
    }
    /// <summary>
    /// Callable from process output callbacks and the worker thread: off the UI thread it reposts
    /// itself with BeginInvoke, and it does nothing once the form is disposed. After appending it
    /// scrolls to the end.
    /// </summary>
    void Append(string text) { if(IsDisposed) return; if(InvokeRequired) { BeginInvoke(new Action<string>(Append),text); return; } log.AppendText(text+Environment.NewLine); log.SelectionStart=log.TextLength; log.ScrollToCaret(); }
    /// <summary>
    /// StartDirect returns silently when the game is already running and throws when the renderer
    /// isn't built; that message is shown here.
    /// </summary>
    void PlayGame() { try { StartDirect(root); UpdateStatus(); } catch(Exception ex) { MessageBox.Show(this,ex.Message,"ReDUB"); } }
    /// <summary>
    /// Checks run in order: game not running, a disc chosen unless default.xbe is already imported,
    /// the chosen path exists, and a chosen folder contains default.xbe. The IOExceptions reach the
    /// user through ButtonAt's error box.
    /// </summary>
    void Build(bool rebuild) {
        if(Process.GetProcessesByName("mcdub3remix").Length>0) { MessageBox.Show(this,"Save and close the game before installing a build.","Game is running"); return; }
        string disc=source.Text.Trim();
        if(!File.Exists(PathAt("game-remix/default.xbe")) && disc.Length==0) { MessageBox.Show(this,"Choose your own Xbox Remix ISO or extracted folder first.","Choose game files"); return; }
        if(disc.Length>0 && !File.Exists(disc) && !Directory.Exists(disc)) throw new IOException("The selected disc or folder does not exist.");
        if(Directory.Exists(disc) && !File.Exists(Path.Combine(disc,"default.xbe"))) throw new IOException("The extracted folder must contain default.xbe.");
        // -Disc is passed only for a first import; once default.xbe exists, the script is run
        // without it even if a path is still in the box.
        if(disc.Length>0 && !File.Exists(PathAt("game-remix/default.xbe")))
            Run(".portable/Build.ps1","-Mode",rebuild?"Rebuild":"Build","-Disc",disc);
        else Run(".portable/Build.ps1","-Mode",rebuild?"Rebuild":"Build");
    }
    /// <summary>
    /// Quotes one argument using the Windows command-line rules: backslashes are literal unless
    /// they come before a quote, so a run of n backslashes before a quote becomes 2n+1 followed by
    /// the quote, and a trailing run is doubled before the closing quote. Example: a"b becomes
    /// "a\"b", and D:\x\ becomes "D:\x\\" so the closing quote is not escaped.
    /// </summary>
    public static string Quote(string value) { var b = new StringBuilder("\""); int slashes=0; foreach(char c in value) { if(c=='\\') slashes++; else { if(c=='"') { b.Append('\\',slashes*2+1); b.Append(c); } else { b.Append('\\',slashes); b.Append(c); } slashes=0; } } b.Append('\\',slashes*2); return b.Append('"').ToString(); }
    /// <summary>
    /// Runs a script under the system PowerShell with the profile skipped and the execution policy
    /// bypassed, working directory root, no window and both streams redirected into the log. A
    /// second call while job is set shows a message and returns.
    /// </summary>
    void Run(string script, params string[] args) {
        if(job!=null) { MessageBox.Show(this,"Wait for the current operation to finish.","ReDUB"); return; }
        var info=new ProcessStartInfo { FileName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell/v1.0/powershell.exe"), WorkingDirectory=root, UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true };
        // Each argument is quoted separately with Quote, so paths containing spaces reach the
        // script intact.
        info.Arguments="-NoLogo -NoProfile -ExecutionPolicy Bypass -File "+Quote(PathAt(script)); foreach(string a in args) info.Arguments+=" "+Quote(a);
        // Every script except Start.ps1 switches to the Support page so its output is visible.
        if(script!=".portable/Start.ps1") ShowSupport();
        var process=new Process { StartInfo=info }; job=process; progress.Visible=true; Append("Starting "+Path.GetFileName(script)+"..."); UpdateStatus();
        process.OutputDataReceived += delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null) Append(e.Data); };
        process.ErrorDataReceived += delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null) Append(e.Data); };
        // If Start throws, job and the progress bar are reset and the process disposed before
        // rethrowing, so the launcher does not stay in the working state.
        try { process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); }
        catch { job=null; progress.Visible=false; process.Dispose(); throw; }
        // A pool thread waits for exit so the UI stays responsive; the cleanup is marshalled back
        // with BeginInvoke because job, progress and the log are used on the UI thread. Nothing is
        // posted if the form is already disposed.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            process.WaitForExit(); int code=process.ExitCode;
            if(!IsDisposed) BeginInvoke(new Action(delegate { Append(code==0?"Operation complete.":"Operation failed. Review the messages above and the Logs folder."); job=null; progress.Visible=false; process.Dispose(); UpdateStatus(); }));
        });
    }
    /// <summary>
    /// Paths are relative to root and a missing item throws; files open in Notepad and folders open
    /// through the shell.
    /// </summary>
    void Open(string path) { string full=PathAt(path); if(!File.Exists(full) && !Directory.Exists(full)) throw new IOException("This item is not present yet: "+path); if(File.Exists(full)) Process.Start("notepad.exe",Quote(full)); else Process.Start(new ProcessStartInfo(full){UseShellExecute=true}); }
    static string PreferencesPath(string root) { return Path.Combine(root,"launcher","preferences.ini"); }
    /// <summary>
    /// Reads one key from preferences.ini, matching key= case-insensitively on trimmed lines and
    /// returning the first hit; a read error or missing file yields fallback.
    /// </summary>
    static string LauncherValue(string root,string key,string fallback) {
        try {
            string p = PreferencesPath(root);
            if(File.Exists(p)) foreach(string line in File.ReadAllLines(p)) { string t=line.Trim(); if(t.StartsWith(key+"=",StringComparison.OrdinalIgnoreCase)) return t.Substring(key.Length+1).Trim(); }
        } catch { }
        return fallback;
    }
    /// <summary>
    /// Creates the launcher folder if needed, drops existing lines for the key (case-insensitive)
    /// and appends key=value, then writes a temp file that replaces the old file, or is moved into
    /// place on the first save.
    /// </summary>
    static void SaveLauncherValue(string root,string key,string value) {
        string p=PreferencesPath(root); Directory.CreateDirectory(Path.GetDirectoryName(p));
        var lines=File.Exists(p)?File.ReadAllLines(p).Where(line=>!line.TrimStart().StartsWith(key+"=",StringComparison.OrdinalIgnoreCase)).ToList():new List<string>();
        lines.Add(key+"="+value);
        string temp=p+".tmp"; File.WriteAllLines(temp,lines,new UTF8Encoding(false));
        if(File.Exists(p)) File.Replace(temp,p,null); else File.Move(temp,p);
    }
    public static bool BypassEnabled(string root) { return LauncherValue(root,"BypassLauncher","0")=="1"; }
    public static void SetBypass(string root,bool enabled) { SaveLauncherValue(root,"BypassLauncher",enabled?"1":"0"); }
    /// <summary>
    /// Only "vulkan" in any casing selects vulkan; every other or missing value means opengl.
    /// </summary>
    public static string Renderer(string root) { return LauncherValue(root,"Renderer","opengl").Equals("vulkan",StringComparison.OrdinalIgnoreCase)?"vulkan":"opengl"; }
    public static void SetRenderer(string root,string renderer) {
        if(renderer!="opengl" && renderer!="vulkan") throw new ArgumentException("Unsupported renderer");
        SaveLauncherValue(root,"Renderer",renderer);
    }
    /// <summary>
    /// Each renderer has its own dist folder, and both the settings file path and the readiness
    /// checks follow this choice.
    /// </summary>
    public static string RendererDist(string root) {
        return Path.Combine(root,Renderer(root)=="vulkan"?"work-remix/build-windows-vulkan-experimental/dist":"work-remix/build-windows-x86_64/dist");
    }
    /// <summary>
    /// Direct launch needs a ready install, Shift not held and no --launcher argument, plus either
    /// the saved bypass preference or a --play argument. Example: ready, no Shift, args {"--play"}
    /// and bypass off gives true.
    /// </summary>
    public static bool ShouldBypass(bool enabled,string[] args,bool shiftHeld,bool ready) {
        return ready && !shiftHeld && !args.Contains("--launcher",StringComparer.OrdinalIgnoreCase) &&
            (enabled || args.Contains("--play",StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Normalises the stored value to one of the four names, case-insensitively; anything unknown
    /// reads as Off.
    /// </summary>
    public static string DlssMode(string root) {
        string value=LauncherValue(root,"DlssMode","Off");
        string[] modes={"Off","Quality","Balanced","Performance"};
        return modes.FirstOrDefault(mode=>mode.Equals(value,StringComparison.OrdinalIgnoreCase))??"Off";
    }
    public static void SetDlssMode(string root,string mode) {
        if(!new[]{"Off","Quality","Balanced","Performance"}.Contains(mode)) throw new ArgumentException("Unknown DLSS mode.");
        SaveLauncherValue(root,"DlssMode",mode);
    }
    /// <summary>
    /// Readiness depends on the selected renderer: its dist must hold mcdub3remix.exe and SDL2.dll,
    /// game-remix/default.xbe must exist, and with vulkan and DlssMode not Off the two DLSS DLLs
    /// are also required. Switching renderer or DLSS can therefore turn a ready install into an
    /// unready one.
    /// </summary>
    public static bool InstallationReady(string root) {
        string dist=RendererDist(root);
        bool ready=File.Exists(Path.Combine(dist,"mcdub3remix.exe")) &&
            File.Exists(Path.Combine(dist,"SDL2.dll")) &&
            File.Exists(Path.Combine(root,"game-remix/default.xbe"));
        if(ready && Renderer(root)=="vulkan" && DlssMode(root)!="Off")
            ready=File.Exists(Path.Combine(dist,"redub_dlss.dll")) &&
                File.Exists(Path.Combine(dist,"nvngx_dlss.dll"));
        return ready;
    }
    /// <summary>
    /// vulkan is started through Start-Vulkan-Experiment.ps1 under hidden PowerShell with the
    /// current DlssMode, plus -PresentScene when DLSS is on; opengl runs the dist executable
    /// through the shell with dist as working directory.
    /// </summary>
    public static ProcessStartInfo LaunchInfo(string root) {
        string dist=RendererDist(root);
        if(Renderer(root)=="vulkan") {
            string arguments="-NoProfile -ExecutionPolicy Bypass -File "+Quote(Path.Combine(root,".portable/Start-Vulkan-Experiment.ps1"))+
                " -DlssMode "+DlssMode(root);
            if(DlssMode(root)!="Off") arguments+=" -PresentScene";
            return new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell/v1.0/powershell.exe"),arguments)
            { WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true };
        }
        return new ProcessStartInfo(Path.Combine(dist,"mcdub3remix.exe"))
        { WorkingDirectory=dist,UseShellExecute=true };
    }
    /// <summary>
    /// Does nothing when a game process already exists, so repeated Play clicks or shortcut
    /// launches do not start a second copy.
    /// </summary>
    static void StartDirect(string root) {
        Process[] running=Process.GetProcessesByName("mcdub3remix");
        bool active=running.Length>0;
        foreach(Process process in running) process.Dispose();
        if(active) return;
        if(!InstallationReady(root)) throw new IOException("The selected renderer is not built. Build it from Settings → Graphics, or choose OpenGL.");
        Process.Start(LaunchInfo(root));
    }
    /// <summary>
    /// A folder counts as a source root when it holds both .portable/Build.ps1 and CMakeLists.txt.
    /// </summary>
    public static bool IsSourceRoot(string path) {
        return Directory.Exists(path) && File.Exists(Path.Combine(path,".portable/Build.ps1")) &&
            File.Exists(Path.Combine(path,"CMakeLists.txt"));
    }
    /// <summary>
    /// Lowercase hex with the separators removed, the same form stored in the manifest file.
    /// </summary>
    static string Sha256(string path) {
        using(var hasher=System.Security.Cryptography.SHA256.Create())
        using(var stream=File.OpenRead(path))
            return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// Unpacks the embedded ReDUB.Source.zip into destination while preserving local edits. The
    /// manifest in destination lists "hash TAB relative path" from the previous extraction; an
    /// existing file is overwritten only when its current hash still matches that record, so
    /// untracked or edited files are left alone.
    /// </summary>
    public static void ExtractEmbeddedSource(string destination) {
        // A trailing separator is appended so the prefix check below cannot accept a sibling
        // folder whose name merely starts with the same text.
        string fullDestination=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar)+
            Path.DirectorySeparatorChar;
        string manifestPath=Path.Combine(destination,".redub-source-manifest.txt");
        var tracked=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        if(File.Exists(manifestPath)) foreach(string line in File.ReadAllLines(manifestPath)) {
            // Lines without a tab, or with the tab at position 0, are skipped.
            int separator=line.IndexOf('\t'); if(separator>0)
                tracked[line.Substring(separator+1).Replace('/',Path.DirectorySeparatorChar)]=line.Substring(0,separator);
        }
        using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("ReDUB.Source.zip")) {
            if(input==null) throw new IOException("This launcher has no embedded setup source. Use a complete ReDUB launcher build.");
            using(var archive=new System.IO.Compression.ZipArchive(input,System.IO.Compression.ZipArchiveMode.Read)) {
                var manifest=new List<string>();
                string manifestJson=null;
                var manifestEntry=archive.GetEntry("launcher-source-manifest.json");
                if(manifestEntry!=null) using(var reader=new StreamReader(manifestEntry.Open(),Encoding.UTF8))
                    manifestJson=reader.ReadToEnd();
                // The regex pairs each "path" with the nearest following 64-hex "sha256" in the
                // embedded JSON without a JSON parser; the pairs become the new manifest.
                if(manifestJson!=null) foreach(System.Text.RegularExpressions.Match match in
                    System.Text.RegularExpressions.Regex.Matches(manifestJson,
                    "\"path\"\\s*:\\s*\"([^\"]+)\"[\\s\\S]*?\"sha256\"\\s*:\\s*\"([a-f0-9]{64})\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    manifest.Add(match.Groups[2].Value.ToLowerInvariant()+"\t"+
                        match.Groups[1].Value.Replace('/',Path.DirectorySeparatorChar));
                foreach(var entry in archive.Entries) {
                    if(entry.FullName=="launcher-source-manifest.json") continue;
                    // Resolving the full path and requiring it to stay under fullDestination
                    // rejects entries that would escape the folder through ".." segments.
                    string target=Path.GetFullPath(Path.Combine(fullDestination,
                        entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
                    if(!target.StartsWith(fullDestination,StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Invalid embedded source path.");
                    // Entry names ending in / are directory records and only create the folder.
                    if(entry.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    string relative=entry.FullName.Replace('/',Path.DirectorySeparatorChar);
                    string expected;
                    bool unchangedSource=File.Exists(target) && tracked.TryGetValue(relative,out expected) &&
                        string.Equals(Sha256(target),expected,StringComparison.OrdinalIgnoreCase);
                    // Existing files are kept unless unchangedSource holds; files that do not
                    // exist yet are always written.
                    if(File.Exists(target) && !unchangedSource) continue;
                    // Content goes to a side file first and is then swapped or moved into place;
                    // the finally block removes the side file if any step failed.
                    string tempPath=target+".redub-new";
                    try {
                        using(var source=entry.Open()) using(var output=File.Create(tempPath)) source.CopyTo(output);
                        if(File.Exists(target)) File.Replace(tempPath,target,null); else File.Move(tempPath,target);
                    } finally { if(File.Exists(tempPath)) File.Delete(tempPath); }
                }
                // The manifest is rewritten only when the archive carried hashes, so an archive
                // without them leaves the old record in place.
                if(manifest.Count>0) File.WriteAllLines(manifestPath,manifest,new UTF8Encoding(false));
            }
        }
        // Final check that the extraction produced Build.ps1 and CMakeLists.txt.
        if(!IsSourceRoot(destination)) throw new IOException("Embedded setup source is incomplete.");
    }
    /// <summary>
    /// Uses the executable's folder as root, extracting the embedded source there first when it is
    /// not yet a source root.
    /// </summary>
    public static string ResolveRoot() {
        string baseRoot=AppDomain.CurrentDomain.BaseDirectory;
        if(!IsSourceRoot(baseRoot)) ExtractEmbeddedSource(baseRoot);
        return baseRoot;
    }
    /// <summary>
    /// Startup order: resolve root (a failure shows a message and exits), handle --self-test, try a
    /// direct launch, and only otherwise open the launcher window.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) {
        string root;
        try {
            root=ResolveRoot();
        } catch(Exception ex) {
            MessageBox.Show(ex.Message,"ReDUB setup"); return; }
        // Self-test exits with 2 if Quote mishandles a trailing backslash and 3 if Build.ps1 is
        // missing; on success it writes a pass line to the logs folder and returns without showing
        // any window.
        if(args.Length>0 && args[0]=="--self-test") {
            if(Quote("D:\\folder with spaces\\") != "\"D:\\folder with spaces\\\\\"") Environment.Exit(2);
            if(!File.Exists(Path.Combine(root,".portable/Build.ps1"))) Environment.Exit(3);
            Directory.CreateDirectory(Path.Combine(root,"work-remix/logs"));
            File.WriteAllText(Path.Combine(root,"work-remix/logs/launcher-self-test.log"),
                "PASS: relative project discovery and Windows argument quoting");
            return;
        }
        string launchWarning=null;
        // Shift state is read at startup through Control.ModifierKeys, so holding Shift while
        // starting opens the launcher even with bypass on.
        if(ShouldBypass(BypassEnabled(root),args,(Control.ModifierKeys&Keys.Shift)!=0,InstallationReady(root))) {
            // A failed direct launch falls through to the normal window, and the reason is written
            // to its log.
            try { StartDirect(root); return; } catch(Exception ex) { launchWarning="Direct launch failed: "+ex.Message; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var launcher=new Launcher(root);
        if(launchWarning!=null) launcher.Append(launchWarning);
        Application.Run(launcher);
    }
}
}
