/*
 * Drives a WinForms companion window with a left navigation rail and a stack of scrollable pages
 * for play, setup, display, audio, controls, hotkeys, enhancements, achievements and saves. Each
 * editable control registers a populate action that copies a GameSettings value into it, and a
 * change handler that writes back into the working copy `edited` and calls MarkDirty, unless
 * `loading` is set. ReloadProfile loads a ProfileSnapshot and repopulates every control,
 * ApplySettings saves `edited` through ProfileService, and Launch starts a helper process whose
 * exit ObserveLaunch awaits. A one-second timer calls UpdateEnabled, which sets most controls'
 * enabled state from the snapshot and the dirty, busy, helper and game-running flags, and re-reads
 * achievement progress while that page is visible. The setup page validates a ROM, builds, adopts,
 * updates or rolls back source profiles, then switches to the result through SelectSourceProfile.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text;
using System.Windows.Forms;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

/// <summary>
/// All pages are built before the first ReloadProfile, so every populate action and change handler
/// already exists when the loaded settings are first pushed into the controls.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Read once from the embedded resource when the type is initialized; an exception while
    /// loading it surfaces on first use of the type, before any window is built.
    /// </summary>
    private static readonly AchievementDefinition[] AchievementCatalog = LoadAchievementCatalog();
    /// <summary>
    /// Maps each catalog id to its status label; BuildAchievements fills it and RefreshAchievements
    /// indexes it for each catalog entry. If the catalog repeats an id, the later label is the one
    /// stored and updated.
    /// </summary>
    private readonly Dictionary<string, Label> achievementStates = new();
    private readonly Label achievementSummary = Theme.Text("Local progress", 12, Theme.Accent, FontStyle.Bold);
    private readonly Label achievementNote = Theme.Text(string.Empty, 10, Theme.Muted);
    /// <summary>
    /// Fingerprint of the last progress file read. A computed key always contains a '|', so setting
    /// this to the empty string forces the next refresh to read the file again.
    /// </summary>
    private string achievementRefreshKey = string.Empty;
    private readonly string root;
    /// <summary>
    /// Absolute path of the current profile folder; SelectSourceProfile replaces it and then
    /// reloads.
    /// </summary>
    private string profile;
    /// <summary>
    /// Null until a profile loads and after a failed load; most actions and every enable rule check
    /// it first.
    /// </summary>
    private ProfileSnapshot? snapshot;
    /// <summary>
    /// Working copy edited by the controls; it differs from snapshot.Settings only while `dirty` is
    /// true.
    /// </summary>
    private GameSettings edited = new();
    /// <summary>
    /// Starts true so that change events raised while pages are built or populated are ignored
    /// instead of being written into `edited`; ReloadProfile clears it after populating.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Set by any user edit; blocks launching, checkpoint refresh and setup actions, and enables
    /// Apply and Revert, until settings are applied or reverted.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Set while a launch or profile update is in progress; ReloadProfile does nothing while it is
    /// true, and UpdateEnabled clears it once no helper or game is running.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True from a successful helper start until ObserveLaunch sees the exit, and for the duration
    /// of a source build; UpdateEnabled counts it as running.
    /// </summary>
    private bool helperRunning;
    /// <summary>
    /// Most recent helper process; the previous one is disposed before a new launch and the last
    /// one when the form closes.
    /// </summary>
    private Process? launcher;
    /// <summary>
    /// Page id to host panel; ShowPage shows exactly one of these.
    /// </summary>
    private readonly Dictionary<string, Panel> pages = new();
    private readonly Dictionary<string, CompanionButton> navigation = new();
    /// <summary>
    /// Controls disabled while anything is running. UpdateEnabled also picks some of them out by
    /// AccessibleName to apply capability gates, so those names must stay identical to the strings
    /// it tests.
    /// </summary>
    private readonly List<Control> settingControls = new();
    /// <summary>
    /// Actions that copy a GameSettings value into one control each; they run in registration
    /// order, and callers set `loading` around them so the writes do not echo back as edits.
    /// </summary>
    private readonly List<Action<GameSettings>> populate = new();
    /// <summary>
    /// Shared container for every page host that Page creates.
    /// </summary>
    private readonly Panel content = new() { Dock = DockStyle.Fill, Padding = new(32, 24, 32, 0), BackColor = Theme.Canvas };
    private readonly Label statusTitle = Theme.Text("Loading profile", 11, Theme.Accent, FontStyle.Bold);
    private readonly Label status = Theme.Text(string.Empty, 10, Theme.Muted);
    private readonly Label readiness = Theme.Text(string.Empty, 10, Theme.Muted);
    private readonly Label saveHint = Theme.Text(string.Empty, 10, Theme.Muted);
    private readonly Label saveList = Theme.Text(string.Empty, 11, Theme.Muted);
    private readonly Label profileFolder = Theme.Text(string.Empty, 10, Theme.Muted);
    private readonly Label qolCapability = Theme.Text(string.Empty, 10, Theme.Muted);
    private readonly Label journalCapability = Theme.Text(string.Empty, 10, Theme.Muted);
    private readonly Label mapCapability = Theme.Text(string.Empty, 10, Theme.Muted);
    private readonly Label encounterCapability = Theme.Text(string.Empty, 10, Theme.Muted);
    /// <summary>
    /// Holds SaveChoice items; the selected item's path is remembered across reloads and is the
    /// source for Resume.
    /// </summary>
    private readonly ComboBox checkpoints = Theme.Combo(480);
    private readonly CompanionButton apply = Theme.Button("Apply settings", true, 164);
    private readonly CompanionButton revert = Theme.Button("Revert changes", false, 150);
    private readonly CompanionButton play = Theme.Button("Start at title", true, 200);
    private readonly CompanionButton resume = Theme.Button("Resume selected copy", false, 220);
    private readonly CompanionButton original = Theme.Button("Start in Original View", false, 220);
    private readonly CompanionButton wide = Theme.Button("Likado widescreen preview", false, 230);
    private readonly CompanionButton hd = Theme.Button("Menu-frame preview", false, 210);
    private readonly CompanionButton refresh = Theme.Button("Refresh checkpoints", false, 195);
    /// <summary>
    /// Hidden until a launch fails or its status cannot be read; Launch hides it again for each new
    /// attempt.
    /// </summary>
    private readonly PageColumn launchReport = new PageColumn { Visible = false };
    private readonly TextBox launchDetails = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Height = 145,
        Dock = DockStyle.Top,
        BackColor = Theme.Rail,
        ForeColor = Theme.Muted,
        BorderStyle = BorderStyle.FixedSingle,
        Font = Theme.Body(9),
        AccessibleName = "Launch diagnostics",
    };
    /// <summary>
    /// Polls once per second so enable states follow a game that is started or closed outside this
    /// window.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    /// <summary>
    /// Extra launch buttons on other pages that follow the same enable rule as Start at title.
    /// </summary>
    private readonly List<Control> launchButtons = new();
    /// <summary>
    /// Subset of populate actions that only refresh labels and preset highlights; MarkDirty re-runs
    /// them against `edited` so derived text follows each edit without repopulating editable
    /// controls.
    /// </summary>
    private readonly List<Action<GameSettings>> presentationHints = new();
    private readonly TextBox setupRom = new() { Width = 550, AccessibleName = "Owned clean USA ROM path", BackColor = Theme.Rail, ForeColor = Theme.Ink, Font = Theme.Body(10), BorderStyle = BorderStyle.FixedSingle };
    private readonly ComboBox sourceBuilds = Theme.Combo(550);
    private readonly CompanionButton chooseRom = Theme.Button("Choose owned ROM", false, 195);
    private readonly CompanionButton buildSource = Theme.Button("Build from source", true, 195);
    private readonly CompanionButton useBuild = Theme.Button("Use selected build", false, 195);
    private readonly CompanionButton refreshBuilds = Theme.Button("Refresh builds", false, 165);
    private readonly CompanionButton updateProfile = Theme.Button("Update selected profile", true, 245);
    private readonly CompanionButton rollbackProfile = Theme.Button("Use previous profile", false, 245);
    private readonly Label updateHint = Theme.Text("Updates are available for an isolated source profile. Owner saves are never imported automatically.", 10, Theme.Muted);
    /// <summary>
    /// Cached by RefreshUpdateState so SetSetupEnabled, which runs every tick, does not query for a
    /// rollback itself.
    /// </summary>
    private bool rollbackAvailable;
    private readonly TextBox setupDiagnostics = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Height = 180,
        Dock = DockStyle.Top,
        BackColor = Theme.Rail,
        ForeColor = Theme.Muted,
        Font = Theme.Body(9),
        AccessibleName = "Source setup diagnostics",
    };
    /// <summary>
    /// Exists only while a source build runs; FormClosing cancels it and the build handler disposes
    /// it.
    /// </summary>
    private CancellationTokenSource? setupCancellation;
    /// <summary>
    /// Guards against starting a second build and forces setup controls off while one runs.
    /// </summary>
    private bool sourceBuildRunning;

    /// <summary>
    /// Expects a root object with an "achievements" array whose items have string id, title and
    /// description plus an unsigned target; a missing property throws, so a malformed catalog stops
    /// type initialization.
    /// </summary>
    private static AchievementDefinition[] LoadAchievementCatalog()
    {
        using Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("SotsAchievementCatalog")
            ?? throw new InvalidDataException("Achievement catalog missing.");
        using JsonDocument document = JsonDocument.Parse(stream);
        // For example {"id":"a","title":"T","description":"D","target":3} becomes
        // AchievementDefinition("a","T","D",3).
        return document.RootElement.GetProperty("achievements").EnumerateArray()
            .Select(static item => new AchievementDefinition(
                item.GetProperty("id").GetString()!,
                item.GetProperty("title").GetString()!,
                item.GetProperty("description").GetString()!,
                item.GetProperty("target").GetUInt32()))
            .ToArray();
    }

    /// <summary>
    /// Adds a rule, title, description and a state label for each catalog entry, in catalog order;
    /// every state label starts as "Locked" until RefreshAchievements reads progress.
    /// </summary>
    private void BuildAchievements()
    {
        var page = Page("achievements", "Achievements", "Local milestones for your adventure. No account or internet connection required.");
        var instruction = Theme.Text("In game: Ctrl+J, or hold Back and press Y on the controller. Use Up/Down to browse; B or Escape closes the list.", 11, Theme.Muted);
        page.Add(instruction, 14);
        page.Add(achievementSummary, 7);
        page.Add(achievementNote, 12);
        var refreshNow = Theme.Button("Refresh local progress", false, 215);
        // Clearing the key makes the refresh read the file even when its timestamp and size have
        // not changed.
        refreshNow.Click += (_, _) => { achievementRefreshKey = string.Empty; RefreshAchievements(); };
        page.Add(refreshNow, 18);
        foreach (var achievement in AchievementCatalog)
        {
            page.Add(Theme.Rule(), 12);
            page.Add(Theme.Text(achievement.Title, 13, Theme.Ink, FontStyle.Bold), 4);
            page.Add(Theme.Text(achievement.Description, 10, Theme.Muted), 5);
            var state = Theme.Text("Locked", 10, Theme.Muted);
            achievementStates[achievement.Id] = state;
            page.Add(state, 13);
        }
    }

    /// <summary>
    /// Reads the per-profile progress file, validates its header, and rewrites every state label
    /// plus the summary; any of the listed read or parse failures leaves the labels as they were
    /// and reports the message instead.
    /// </summary>
    private void RefreshAchievements()
    {
        // Prefers the loaded snapshot's directory and falls back to the configured profile path
        // when no profile is loaded.
        string progressRoot = snapshot?.ProfileDirectory ?? profile;
        string path = Path.Combine(progressRoot, "Achievements", "secret-of-the-stars", "native-qol", "unseeded", "progress.json");
        try
        {
            var file = new FileInfo(path);
            // The key combines folder, write time in ticks and length, e.g.
            // "C:\p|638000000000000000:2048", or "C:\p|missing" when there is no file; switching
            // profiles changes the key even if both files are identical.
            string nextRefreshKey = progressRoot + "|" + (file.Exists
                ? file.LastWriteTimeUtc.Ticks + ":" + file.Length
                : "missing");
            // The timer calls this every second while the page is visible, so an unchanged file is
            // skipped without reading it.
            if (nextRefreshKey == achievementRefreshKey) return;
            // Stored before parsing, so a file that fails validation is not parsed again every
            // tick; its error text stays until the file changes or the user presses refresh.
            achievementRefreshKey = nextRefreshKey;
            // Id to (progress, unlock time); an absent file leaves it empty, which shows every
            // achievement as locked.
            var unlocked = new Dictionary<string, (uint Progress, ulong Timestamp)>();
            if (file.Exists)
            {
                // Files over 1 MiB (1,048,576 bytes) are rejected before being read into memory.
                if (file.Length > 1048576)
                    throw new InvalidDataException("Local achievement file is too large.");
                using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
                var root = document.RootElement;
                // A missing header property raises KeyNotFoundException and a wrong value kind
                // raises InvalidOperationException; both are caught below like the explicit
                // mismatch.
                if (root.GetProperty("schemaVersion").GetInt32() != 1
                    || root.GetProperty("gameId").GetString() != "secret-of-the-stars"
                    || root.GetProperty("editionId").GetString() != "native-qol")
                {
                    throw new InvalidDataException("Local achievement file belongs to another catalog.");
                }
                foreach (var achievement in root.GetProperty("achievements").EnumerateArray())
                {
                    // Entries whose id is JSON null are skipped; a repeated id keeps the values of
                    // its last occurrence.
                    if (achievement.GetProperty("id").GetString() is not { } id) continue;
                    // A missing progress value, or a number that does not fit an unsigned 32-bit
                    // value such as -1, counts as 0.
                    uint progress = achievement.TryGetProperty("progress", out var progressValue) && progressValue.TryGetUInt32(out uint number) ? number : 0;
                    // Only a number fitting an unsigned 64-bit value is kept; anything else
                    // becomes 0, which means not unlocked.
                    ulong timestamp = achievement.TryGetProperty("unlockedAt", out var timeValue) && timeValue.ValueKind == JsonValueKind.Number && timeValue.TryGetUInt64(out ulong time) ? time : 0;
                    unlocked[id] = (progress, timestamp);
                }
            }
            int count = 0;
            foreach (var item in AchievementCatalog)
            {
                // Catalog ids absent from the file get the default (0, 0) and show as locked.
                var state = unlocked.GetValueOrDefault(item.Id);
                var label = achievementStates[item.Id];
                // A nonzero unlock time alone decides "Unlocked", whatever the progress. Otherwise
                // targets above 1 show clamped progress: progress 12 with target 10 shows "10 /
                // 10", and 250 of 1500 shows "250 / 1,500" in a culture with comma grouping;
                // target 0 or 1 shows "Locked".
                if (state.Timestamp != 0) { count++; label.Text = "Unlocked"; label.ForeColor = Theme.Accent; }
                else { label.Text = item.Target > 1 ? $"{Math.Min(state.Progress, item.Target):N0} / {item.Target:N0}" : "Locked"; label.ForeColor = Theme.Muted; }
            }
            // Counts unlocked catalog entries only, e.g. "3 / 12 unlocked"; ids in the file that
            // are not in the catalog are ignored.
            achievementSummary.Text = $"{count} / {AchievementCatalog.Length} unlocked";
            achievementNote.Text = "Progress is stored outside game saves. Loading an advanced save establishes a baseline; it does not award old milestones. Scripted test sessions do not earn achievements. Native 0.5.13 or newer records progress.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or KeyNotFoundException)
        {
            achievementSummary.Text = "Local progress unavailable";
            achievementNote.Text = exception.Message + " The game remains playable.";
        }
    }

    /// <summary>
    /// The profile comes from the argument, else the selection recorded by PublicSetupService, else
    /// root\local\player-foundation; both paths are made absolute so later comparisons and
    /// Path.Combine calls see full paths.
    /// </summary>
    public MainForm(string root, string? profile = null)
    {
        this.root = Path.GetFullPath(root);
        this.profile = Path.GetFullPath(profile ?? PublicSetupService.GetSelectedProfile(this.root) ?? Path.Combine(this.root, "local", "player-foundation"));
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        Text = "Secret of the Stars Companion";
        ClientSize = new(1120, 760);
        MinimumSize = new(950, 730);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Canvas;
        ForeColor = Theme.Ink;
        Font = Theme.Body(11);
        AutoScaleMode = AutoScaleMode.Dpi;

        // BuildShell must run first because Page adds each page host into `content`, which
        // BuildShell places in the window.
        BuildShell();
        BuildPlay();
        BuildSetup();
        BuildDisplay();
        BuildAudio();
        BuildControls();
        BuildHotkeys();
        BuildEnhancements();
        BuildAchievements();
        BuildSaves();
        // Handlers are attached after all pages exist so no click can reach a half-built form.
        apply.Click += (_, _) => ApplySettings();
        revert.Click += (_, _) => RevertSettings();
        play.Click += (_, _) => Launch(LaunchMode.Play);
        original.Click += (_, _) => Launch(LaunchMode.OriginalView);
        resume.Click += (_, _) => Launch(LaunchMode.Resume);
        wide.Click += (_, _) => Launch(LaunchMode.WidescreenPreview);
        hd.Click += (_, _) => Launch(LaunchMode.HdMenuPreview);
        refresh.Click += (_, _) => ReloadProfile();
        // Changing the selected checkpoint updates the hint text and whether Resume is enabled.
        checkpoints.SelectedIndexChanged += (_, _) =>
        {
            UpdateSaveHint();
            UpdateEnabled();
        };
        // Each tick re-evaluates enable states, which is how a game closing outside this window is
        // noticed, and refreshes achievements only while their page is shown.
        timer.Tick += (_, _) =>
        {
            UpdateEnabled();
            if (pages.TryGetValue("achievements", out var achievements) && achievements.Visible) RefreshAchievements();
        };
        // Stops the poll so no tick runs against disposed controls, then releases the helper
        // process handle.
        FormClosed += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            launcher?.Dispose();
        };
        // The first load runs all populate actions with `loading` set and then clears it, ending
        // the construction-time suppression of change events.
        ReloadProfile();
        // Opens Setup when the saved selection has a problem, otherwise Play.
        ShowPage(PublicSetupService.GetSelectionProblem(this.root) is null ? "play" : "setup");
        timer.Start();
    }

    /// <summary>
    /// Builds the fixed chrome: navigation rail, page area and footer with status text and the
    /// Apply and Revert buttons.
    /// </summary>
    private void BuildShell()
    {
        var rail = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = Theme.Rail, Padding = new(18, 24, 18, 18) };
        var brand = new Label { Text = "Secret of\nthe Stars", Font = Theme.Title(23), ForeColor = Theme.Accent, AutoSize = false, Size = new(174, 80), Location = new(18, 25), UseMnemonic = false };
        rail.Controls.Add(brand);
        rail.Controls.Add(new Label { Text = "Companion", Font = Theme.Body(10), ForeColor = Theme.Muted, AutoSize = true, Location = new(20, 112) });
        int top = 157;
        // These ids must match the ids given to Page, since ShowPage looks buttons up by the same
        // key. Buttons are 52 pixels apart, so the ninth starts at 157 + 8 × 52 = 573.
        foreach (var (id, text) in new[] { ("play", "Play"), ("setup", "Setup"), ("display", "Display"), ("audio", "Audio"), ("controls", "Controls"), ("hotkeys", "Hotkeys"), ("enhancements", "Enhancements"), ("achievements", "Achievements"), ("saves", "Saves") })
        {
            var button = Theme.Button(text, false, 174);
            button.Navigation = true;
            button.Location = new(18, top);
            button.Size = new(174, 46);
            // Each iteration's deconstructed id is a fresh variable, so each button opens its own
            // page.
            button.Click += (_, _) => ShowPage(id);
            rail.Controls.Add(button);
            navigation[id] = button;
            top += 52;
        }
        var helper = new Label { Text = "Windows PC\nOriginal adventure", Font = Theme.Body(10), ForeColor = Theme.Muted, AutoSize = false, Height = 54, Dock = DockStyle.Bottom };
        rail.Controls.Add(helper);
        var main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 88, BackColor = Theme.Rail, Padding = new(32, 15, 32, 12) };
        apply.Dock = DockStyle.Right;
        apply.Margin = Padding.Empty;
        revert.Dock = DockStyle.Right;
        revert.Margin = Padding.Empty;
        // Fill controls are added before their docked siblings because WinForms lays out docked
        // children from the last added to the first; reversing the order would let the Fill
        // control claim the whole area before the others are placed.
        var statusText = new Panel { Dock = DockStyle.Fill, Padding = new(0, 0, 20, 0) };
        statusTitle.Dock = DockStyle.Top;
        statusTitle.Height = 23;
        statusTitle.AutoSize = false;
        status.Dock = DockStyle.Fill;
        status.AutoSize = false;
        statusText.Controls.Add(status);
        statusText.Controls.Add(statusTitle);
        footer.Controls.Add(statusText);
        footer.Controls.Add(revert);
        footer.Controls.Add(apply);
        main.Controls.Add(content);
        main.Controls.Add(footer);
        Controls.Add(main);
        Controls.Add(rail);
    }

    /// <summary>
    /// Creates a hidden, scrollable host with a single column, registers it under the id, and
    /// starts the column with a title and an introduction; callers append the page's controls to
    /// the returned column.
    /// </summary>
    private PageColumn Page(string id, string title, string introduction)
    {
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Canvas, Visible = false };
        var column = new PageColumn();
        host.Controls.Add(column);
        content.Controls.Add(host);
        pages[id] = host;
        var heading = Theme.Text(title, 25, Theme.Ink);
        heading.Font = Theme.Title(25);
        column.Add(heading, 8);
        column.Add(Theme.Text(introduction, 11, Theme.Muted), 22);
        return column;
    }

    /// <summary>
    /// Starts a section with a rule and bold title, plus a muted description only when one is
    /// given.
    /// </summary>
    private static void Section(PageColumn page, string title, string? description = null)
    {
        page.Add(Theme.Rule(), 18);
        page.Add(Theme.Text(title, 14, Theme.Ink, FontStyle.Bold), 6);
        if (description is not null) page.Add(Theme.Text(description, 10, Theme.Muted), 12);
    }
    /// <summary>
    /// The gameplay scene image is shown only if the local file exists; failure to read it leaves a
    /// message on the page instead of stopping construction.
    /// </summary>
    private void BuildPlay()
    {
        var page = Page("play", "Secret of the Stars", "Your original adventure, with PC controls and presentation settings.");
        string scene = Path.Combine(root, "local", "evidence", "companion-play-scene.png");
        if (File.Exists(scene))
        {
            try
            {
                // Image.FromFile keeps the file open until disposed, so the picture is copied into
                // a new Bitmap and the source is released at the end of this block.
                using var source = Image.FromFile(scene);
                var image = new SceneStrip(new Bitmap(source)) { Height = 140, BackColor = Theme.Rail, AccessibleName = "Secret of the Stars gameplay scene" };
                page.Add(image, 18);
            }
            catch (Exception exception)
            {
                page.Add(Theme.Text("The local gameplay preview could not be loaded: " + exception.Message, 10, Theme.Muted), 10);
            }
        }
        page.Add(Theme.Row(play, original), 9);
        page.Add(readiness, 16);
        Section(page, "Your PC controls");
        AddShortcutHints(page, "Fullscreen", "Turbo", "MovementBoost", "Journal", "BattleInfo", "Map");
        page.Add(Theme.Text("Controller labels: L3 and R3 mean left and right stick clicks; L2 and R2 are the triggers. Escape closes the rewind menu.", 10, Theme.Muted), 12);
        var displayButton = Theme.Button("Display options", false, 190);
        displayButton.Click += (_, _) => ShowPage("display");
        var hotkeyButton = Theme.Button("Keyboard / controller hotkeys", false, 285);
        hotkeyButton.Click += (_, _) => ShowPage("hotkeys");
        page.Add(Theme.Row(displayButton, hotkeyButton), 16);
        Section(page, "Continue from a checkpoint");
        page.Add(Theme.Row(checkpoints, resume), 6);
        page.Add(saveHint, 16);
        Section(page, "Try a focused preview", "Each preview opens a separate profile with a prepared gameplay copy.");
        page.Add(Theme.Row(wide, hd), 8);
        page.Add(Theme.Text("Try widescreen in a separate Likado fixture. Menu frames: eight finer border tiles.", 10, Theme.Muted), 8);
        // The report column is built here but stays hidden until a launch fails.
        launchReport.Add(Theme.Text("Launch details", 11, Theme.Ink, FontStyle.Bold), 6);
        launchReport.Add(launchDetails, 0);
        page.Add(launchReport, 8);
    }

    /// <summary>
    /// Audio page: enable flag plus a 0–100 volume stepped by 5.
    /// </summary>
    private void BuildAudio()
    {
        var page = Page("audio", "Audio", "Set the original game's sound for your next launch.");
        AddCheck(page, "Enable game audio", s => s.EnableAudio, (s, v) => s.EnableAudio = v);
        AddNumber(page, "Volume", "Game sound level, from 0 to 100 percent.", 0, 100, 5, s => s.Volume, (s, v) => s.Volume = v);
        page.Add(Theme.Text("Presentation presets keep your audio settings. For synchronized play, use Direct3D 11 with display synchronization on Display.", 10, Theme.Muted), 16);
    }

    /// <summary>
    /// Controls page: controller enable, deadzone as a percentage, gameplay bindings and a link to
    /// Hotkeys.
    /// </summary>
    private void BuildControls()
    {
        var page = Page("controls", "Controls", "Controller play is supported. Keep your existing bindings while tuning input.");
        AddCheck(page, "Enable player 1 controller", s => s.EnableGamepad, (s, v) => s.EnableGamepad = v);
        // The deadzone is stored on a 0–32767 scale and shown as a percentage: a stored 8000 shows
        // round(24.41) = 24, and choosing 24 stores round(7864.08) = 7864, so an untouched value
        // is only rewritten if the user changes it.
        AddNumber(page, "Analog stick deadzone (%)", "Increase if a stick drifts. Lower values respond to smaller movements.", 0, 100, 1,
            s => (int)Math.Round(s.Deadzone * 100.0 / 32767.0), (s, v) => s.Deadzone = (int)Math.Round(v * 32767.0 / 100.0));
        BuildGameplayBindings(page);
        Section(page, "Game hotkeys");
        var hotkeyButton = Theme.Button("Configure hotkeys", false, 230);
        hotkeyButton.Click += (_, _) => ShowPage("hotkeys");
        page.Add(hotkeyButton, 12);
        page.Add(Theme.Text("Assign fast-forward, movement boost, fullscreen, journal and checkpoint shortcuts on Hotkeys. Escape always closes the rewind menu.", 10, Theme.Muted), 0);
    }

    /// <summary>
    /// Enhancements page: reward, encounter and movement rates plus feature toggles; the empty
    /// capability labels placed next to gated options are filled by UpdateEnabled when the profile
    /// lacks support.
    /// </summary>
    private void BuildEnhancements()
    {
        var page = Page("enhancements", "Enhancements", "Optional improvements, with the original presentation available on Play.");
        page.Add(qolCapability, 10);
        Section(page, "Battle rewards and travel");
        // Rates run from 100 to 1000 in steps of 25, so the control cannot go below the original
        // reward.
        AddNumber(page, "Experience rate (%)", "100% is the original reward; 200% gives twice the experience earned in battle.", 100, 1000, 25,
            s => s.XpMultiplierPercent, (s, v) => s.XpMultiplierPercent = v);
        AddNumber(page, "Gold rate (%)", "Changes earned battle gold. Purchases, sales and existing savings keep their original amounts.", 100, 1000, 25,
            s => s.GoldMultiplierPercent, (s, v) => s.GoldMultiplierPercent = v);
        AddNumber(page, "Random encounter rate (%)", "100% keeps the original random battle check. Lower values reduce encounters; 0% turns them off. Scripted battles stay enabled.", 0, 100, 10,
            s => s.RandomEncounterPercent, (s, v) => s.RandomEncounterPercent = v);
        page.Add(encounterCapability, 10);
        AddNumber(page, "Movement boost (%)", "Hold your assigned movement button for faster field travel. 200% is twice the normal movement rate.", 100, 300, 25,
            s => s.MovementSpeedPercent, (s, v) => s.MovementSpeedPercent = v);
        AddFeature(page, "Faster field menus", "Shortens checked menu slides and rows while keeping gameplay timing intact.", s => s.FastMenus, (s, v) => s.FastMenus = v);
        AddFeature(page, "Battle information", "Shows enemy HP bars. In widescreen, a side panel keeps the battle clear. Toggle it with your assigned Battle information shortcut.", s => s.BattleInfo, (s, v) => s.BattleInfo = v);
        AddFeature(page, "Quest journal", "Browse a full-story guide, or see advice for your current checkpoint. Players are still checking campaign directions. Browsing does not mark quests complete.", s => s.Journal, (s, v) => s.Journal = v);
        page.Add(Theme.Text("Journal shortcut: open / close (J or L3 by default). Select: Guide / Current. Left / Right: pages. Up / Down: sections. Game B: close. Navigation follows your game-button bindings.", 10, Theme.Muted), 0);
        AddFeature(page, "Journal item summary", "Shows STARCREST while it is in a party pack. Turn this off for story advice alone. Item possession is current; the journal does not record permanent quest completion.", s => s.JournalPossession, (s, v) => s.JournalPossession = v);
        page.Add(journalCapability, 10);
        // The title here is also the name UpdateEnabled tests to gate this toggle on map support.
        AddFeature(
            page,
            "Current-area map",
            "Shows your position, towns and verified objective locations in the current area while gameplay continues. Unavailable destinations have no pin. Use your assigned map shortcut to close it. It keeps no visited-area history or item and enemy markers.",
            s => s.NavigationMap,
            (s, v) => s.NavigationMap = v);
        // UpdateEnabled also keeps this toggle disabled while the map toggle above is off in
        // `edited`, re-evaluated after each edit through MarkDirty.
        AddFeature(
            page,
            "Show current objective on map",
            "Blink the marker when its location is verified.",
            s => s.NavigationMapObjective,
            (s, v) => s.NavigationMapObjective = v);
        page.Add(mapCapability, 10);
        AddShortcutHints(page, "BattleInfo", "Journal", "Map", "MovementBoost", "Turbo");
        var hotkeyButton = Theme.Button("Change enhancement hotkeys", false, 285);
        hotkeyButton.Click += (_, _) => ShowPage("hotkeys");
        page.Add(hotkeyButton, 18);
        AddFeature(page, "Remove scanline sprite limits", "Allows more sprites per scanline. The game's original actor allocation is unchanged.", s => s.NoSpriteLimits, (s, v) => s.NoSpriteLimits = v);

        Section(page, "Menu-frame artwork");
        AddCheck(page, "Finer menu frames (preview)", s => s.HdMenuFrames, (s, v) => s.HdMenuFrames = v);
        page.Add(Theme.Text("Replaces eight menu-border tiles. World art and text keep their current appearance; full replacement-art packs are deferred.", 10, Theme.Muted), 0);
    }

    /// <summary>
    /// Saves page: read-only checkpoint list, refresh button and the profile folder path; nothing
    /// here changes files.
    /// </summary>
    private void BuildSaves()
    {
        var page = Page("saves", "Saves", "Checkpoint sources remain in your profile. Resume launches a prepared copy.");
        page.Add(Theme.Text("Available checkpoints", 14, Theme.Ink, FontStyle.Bold), 12);
        page.Add(saveList, 18);
        page.Add(refresh, 22);
        Section(page, "Start or resume");
        page.Add(Theme.Text("Start at title opens the game's normal title flow. Resume selected copy continues from the checkpoint you choose on Play. A pending restore conflict is reported instead of silently selecting a different checkpoint.", 11, Theme.Muted), 16);
        var chooseOnPlay = Theme.Button("Choose checkpoint on Play", false, 255);
        chooseOnPlay.Click += (_, _) => ShowPage("play");
        page.Add(chooseOnPlay, 20);
        Section(page, "Profile folder");
        page.Add(profileFolder, 8);
        page.Add(Theme.Text("No checkpoint deletion or save migration is performed here. Applying options backs up configuration files.", 10, Theme.Muted), 0);
    }

    /// <summary>
    /// Wires one checkbox into the populate and edit cycle. The change handler reads the `edited`
    /// field when it fires, not a captured object, so after a reload replaces `edited` the same
    /// handler writes into the new copy.
    /// </summary>
    private void AddCheck(PageColumn page, string text, Func<GameSettings, bool> get, Action<GameSettings, bool> set)
    {
        var check = Theme.Check(text);
        settingControls.Add(check);
        populate.Add(s => check.Checked = get(s));
        check.CheckedChanged += (_, _) => { if (!loading) { set(edited, check.Checked); MarkDirty(); } };
        page.Add(check, 7);
    }

    /// <summary>
    /// A checkbox followed by its muted description text.
    /// </summary>
    private void AddFeature(PageColumn page, string title, string description,
        Func<GameSettings, bool> get, Action<GameSettings, bool> set)
    {
        AddCheck(page, title, get, set);
        page.Add(Theme.Text(description, 10, Theme.Muted), 18);
    }

    /// <summary>
    /// Adds a bold title, description and numeric control. The populate action clamps the stored
    /// value into min..max, so a stored experience rate of 1500 shows as 1000; because `loading` is
    /// set at that point, the clamped value is not written back unless the user edits it.
    /// </summary>
    private void AddNumber(PageColumn page, string title, string description, int min, int max, int step, Func<GameSettings, int> get, Action<GameSettings, int> set)
    {
        page.Add(Theme.Text(title, 11, Theme.Ink, FontStyle.Bold), 5);
        page.Add(Theme.Text(description, 10, Theme.Muted), 7);
        var number = Theme.Number(min, max, step, 140);
        number.AccessibleName = title;
        settingControls.Add(number);
        populate.Add(s => number.Value = Math.Clamp(get(s), min, max));
        // The control's value is cast to int, dropping any fractional part before it is stored.
        number.ValueChanged += (_, _) => { if (!loading) { set(edited, (int)number.Value); MarkDirty(); } };
        page.Add(number, 20);
    }

    /// <summary>
    /// Ids are lowercased before lookup, so "Play" and "play" both work; an unknown id throws
    /// ArgumentException. Navigation buttons are marked and invalidated so their selected look
    /// repaints.
    /// </summary>
    public void ShowPage(string page)
    {
        page = page.ToLowerInvariant();
        if (!pages.ContainsKey(page)) throw new ArgumentException("Unknown Companion page: " + page, nameof(page));
        foreach (var item in pages) item.Value.Visible = item.Key == page;
        pages[page].BringToFront();
        foreach (var item in navigation)
        {
            item.Value.Selected = item.Key == page;
            item.Value.Invalidate();
        }
    }

    /// <summary>
    /// Does nothing while `busy` is set, which is why callers clear `busy` before switching
    /// profiles.
    /// </summary>
    private void ReloadProfile()
    {
        if (busy) return;
        try
        {
            snapshot = ProfileService.Load(root, profile);
            // The snapshot's settings stay the baseline that RevertSettings copies again; only
            // `edited` is changed by the controls.
            edited = snapshot.Settings.DeepCopy();
            loading = true;
            profileFolder.Text = profile;
            foreach (var item in populate) item(edited);
            dirty = false;
            loading = false;
            // The previously selected checkpoint is found again by path. If it is still present,
            // its new index is selected, e.g. index 2 again after a refresh; otherwise the first
            // checkpoint is selected. The loop keeps the last matching index.
            var selected = (checkpoints.SelectedItem as SaveChoice)?.Entry.Path;
            checkpoints.Items.Clear();
            foreach (var entry in snapshot.Saves) checkpoints.Items.Add(new SaveChoice(entry));
            if (checkpoints.Items.Count > 0)
            {
                int index = 0;
                for (int i = 0; i < checkpoints.Items.Count; i++)
                    if (((SaveChoice)checkpoints.Items[i]).Entry.Path == selected) index = i;
                checkpoints.SelectedIndex = index;
            }
            readiness.Text = snapshot.Readiness.Ready ? "Starts at the title. Your checkpoints stay available below." : snapshot.Readiness.Message;
            // Checkpoints are listed as label and local time, separated by blank lines.
            saveList.Text = snapshot.Saves.Count == 0
                ? "No checkpoints found. Save your progress in the game to create one."
                : string.Join("\n\n", snapshot.Saves.Select(s => $"{s.Label}    {s.LastWriteTimeUtc.ToLocalTime():g}"));
            UpdateSaveHint();
            SetStatus(snapshot.Readiness.Ready ? "Ready to play" : "Profile needs attention",
                snapshot.Readiness.Ready ? "Your profile is ready. Settings apply to the next game launch." : snapshot.Readiness.Message, !snapshot.Readiness.Ready);
        }
        catch (Exception exception)
        {
            snapshot = null;
            loading = false;
            readiness.Text = exception.Message;
            SetStatus("Profile could not be loaded", exception.Message, true);
        }
        // Runs on both paths so the controls reflect the new snapshot or its absence.
        UpdateEnabled();
    }

    /// <summary>
    /// Describes the selected checkpoint, or explains how to start without one when nothing is
    /// selected.
    /// </summary>
    private void UpdateSaveHint()
    {
        if (checkpoints.SelectedItem is not SaveChoice choice)
        {
            saveHint.Text = "No checkpoint selected. Start at title to begin or continue through the game's own save menu.";
            return;
        }
        saveHint.Text = $"{choice.Entry.Label} saved {choice.Entry.LastWriteTimeUtc.ToLocalTime():g}. The source stays unchanged.";
    }

    /// <summary>
    /// Re-runs only the presentation hints, leaving editable controls untouched, then re-evaluates
    /// enable states so Apply and Revert light up and launching is blocked.
    /// </summary>
    private void MarkDirty()
    {
        dirty = true;
        foreach (var hint in presentationHints) hint(edited);
        SetStatus("Changes not applied", "Apply settings before launching to use your new choices.", false);
        UpdateEnabled();
    }

    /// <summary>
    /// Refused while editing is not allowed; otherwise copies the snapshot's settings back over
    /// `edited` without writing any file.
    /// </summary>
    private void RevertSettings()
    {
        if (!CanEditPresentation() || snapshot is null) return;
        edited = snapshot.Settings.DeepCopy();
        PopulateEditedSettings();
        dirty = false;
        SetStatus("Changes reverted", "Your last loaded settings are restored. No files were changed.", false);
        UpdateEnabled();
    }

    /// <summary>
    /// Restores the previous `loading` value rather than clearing it, so a call made while already
    /// loading does not end the suppression early.
    /// </summary>
    private void PopulateEditedSettings()
    {
        bool wasLoading = loading;
        loading = true;
        try { foreach (var action in populate) action(edited); }
        finally { loading = wasLoading; }
    }

    /// <summary>
    /// Hands the working copy to ProfileService.Apply. On success the returned snapshot is used, or
    /// the profile is reloaded if none was returned, and the controls are repopulated from a fresh
    /// copy.
    /// </summary>
    private void ApplySettings()
    {
        if (snapshot is null) return;
        try
        {
            var result = ProfileService.Apply(snapshot, edited);
            if (!result.Success)
            {
                SetStatus("Settings were not applied", result.Message, true);
                return;
            }
            snapshot = result.Snapshot ?? ProfileService.Load(root, profile);
            edited = snapshot.Settings.DeepCopy();
            // If a populate action throws here, the catch below still clears `loading`.
            loading = true;
            foreach (var action in populate) action(edited);
            loading = false;
            dirty = false;
            SetStatus("Settings applied", result.Message, false);
        }
        catch (Exception exception)
        {
            loading = false;
            SetStatus("Settings were not applied", exception.Message, true);
        }
        UpdateEnabled();
    }

    /// <summary>
    /// Launches only with applied settings; Resume additionally needs a selected checkpoint, whose
    /// path becomes the request source.
    /// </summary>
    private void Launch(LaunchMode mode)
    {
        if (snapshot is null) return;
        try
        {
            if (dirty)
            {
                SetStatus("Apply your settings first", "Use Apply settings, then launch with the saved choices.", false);
                return;
            }
            string? source = mode == LaunchMode.Resume ? (checkpoints.SelectedItem as SaveChoice)?.Entry.Path : null;
            if (mode == LaunchMode.Resume && source is null)
            {
                SetStatus("Choose a checkpoint", "Select an available checkpoint on Play before resuming.", false);
                return;
            }
            var info = ProfileService.BuildLaunch(snapshot, new LaunchRequest(mode, source));
            // Shell execution is turned off because .NET only redirects standard output and error
            // for processes started directly; the streams are read by ObserveLaunch.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            launcher?.Dispose();
            // Process.Start returning null is turned into an IOException so the catch below
            // reports it.
            launcher = Process.Start(info) ?? throw new IOException("The launch helper did not start.");
            busy = true;
            helperRunning = true;
            launchReport.Visible = false;
            // Resume gets its own message; the switch covers the two preview modes and every other
            // mode shares "Opening game".
            var message = mode == LaunchMode.Resume ? "Opening checkpoint copy" : mode switch
            {
                LaunchMode.WidescreenPreview => "Opening Likado widescreen preview",
                LaunchMode.HdMenuPreview => "Opening menu-frame preview",
                _ => "Opening game",
            };
            SetStatus(message, "Settings are locked while the launch helper or game is running.", false);
            // Not awaited; ObserveLaunch catches its own exceptions. It is started on the UI
            // thread, so its continuations resume there and can update controls directly.
            _ = ObserveLaunch(launcher);
        }
        catch (Exception exception)
        {
            busy = false;
            SetStatus("The game could not be launched", exception.Message, true);
        }
        UpdateEnabled();
    }

    /// <summary>
    /// Waits for the helper to exit, then reports its exit code and output, or notes that the game
    /// is still running.
    /// </summary>
    private async Task ObserveLaunch(Process process)
    {
        try
        {
            // Both streams are read before waiting for exit so a helper writing a lot of output
            // cannot block on a full pipe while this method waits for it.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            string stdout = await output;
            string stderr = await errors;
            // The form may have closed while the helper ran; its controls must not be touched
            // then.
            if (IsDisposed || Disposing) return;
            helperRunning = false;
            busy = false;
            if (process.ExitCode != 0)
            {
                launchDetails.Text = $"Helper exit code: {process.ExitCode}\r\n\r\n" + stderr + "\r\n" + stdout;
                launchReport.Visible = true;
                ShowPage("play");
                // The status line uses the first non-empty line of error output, then of standard
                // output; for stderr "\r\nProfile locked\r\n" it shows "Profile locked".
                string detail = (stderr + "\n" + stdout).Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
                    ?? "The helper returned no error details.";
                SetStatus("Launch failed", detail + " See Launch details on Play.", true);
            }
            else if (snapshot is not null && ProfileService.IsGameRunning(snapshot))
            {
                SetStatus("Game is running", "Close the game before changing settings or opening another session.", false);
            }
            else
            {
                SetStatus("Session finished", "The launch helper finished successfully. Settings can now be changed.", false);
            }
            UpdateEnabled();
        }
        catch (Exception exception)
        {
            if (IsDisposed || Disposing) return;
            helperRunning = false;
            busy = false;
            launchDetails.Text = exception.ToString();
            launchReport.Visible = true;
            SetStatus("Launch status could not be read", exception.Message, true);
            UpdateEnabled();
        }
    }

    /// <summary>
    /// Called after every state change and once per second. A failure to read game state is treated
    /// as running, so controls stay disabled rather than enabled.
    /// </summary>
    private void UpdateEnabled()
    {
        bool running = false;
        bool gameRunning = false;
        try { gameRunning = snapshot is not null && ProfileService.IsGameRunning(snapshot); running = gameRunning || helperRunning; }
        catch (Exception exception) { SetStatus("Game status could not be read", exception.Message, true); running = true; }
        // Clears `busy` once neither the game nor a helper is running, reporting that the game
        // closed.
        if (busy && !running)
        {
            busy = false;
            SetStatus("Game closed", "Settings can now be changed and applied.", false);
        }
        bool ready = snapshot?.Readiness.Ready == true;
        // The general rule is applied first; the capability rules below run after it and override
        // it for their controls, so they must stay after this loop.
        foreach (var control in settingControls) control.Enabled = snapshot is not null && !running;
        bool qol = snapshot is not null && ProfileService.SupportsQol(snapshot);
        // These names are the exact AccessibleName values given by AddNumber titles and by
        // BindingRow's "<title> keyboard" and "<title> controller"; a renamed title no longer
        // matches and loses its gate.
        foreach (var control in settingControls.Where(c => c.AccessibleName is "Experience rate (%)" or "Gold rate (%)" or "Movement boost (%)" or "Fast-forward is a toggle"
            or "Quest journal controller" or "Legacy controller menu gestures" or "Movement boost keyboard" or "Movement boost controller" or "Battle information keyboard" or "Battle information controller" or "Quest journal keyboard"))
        {
            control.Enabled = snapshot is not null && !running && qol;
        }
        // The capability note is empty when supported and explains the requirement otherwise.
        qolCapability.Text = qol ? string.Empty : "Reward rates, movement boost and native hotkey changes require foundation 0.2.0 or newer. Build or select a new compilation on Setup.";
        bool encounter = snapshot is not null && ProfileService.SupportsEncounterRate(snapshot);
        foreach (var control in settingControls.Where(c => c.AccessibleName == "Random encounter rate (%)"))
            control.Enabled = snapshot is not null && !running && encounter;
        encounterCapability.Text = encounter ? string.Empty : "Update the selected native build on Setup to change random encounters.";
        bool journalPossession = snapshot is not null && ProfileService.SupportsJournalPossession(snapshot);
        foreach (var control in settingControls.Where(c => c.AccessibleName == "Journal item summary"))
            control.Enabled = snapshot is not null && !running && journalPossession;
        journalCapability.Text = journalPossession ? string.Empty : "Update the selected native build on Setup to change the journal item summary.";
        bool map = snapshot is not null && ProfileService.SupportsNavigationMap(snapshot);
        foreach (var control in settingControls.Where(c =>
            c.AccessibleName is "Current-area map" or "Current-area map keyboard" or "Current-area map controller"))
            control.Enabled = snapshot is not null && !running && map;
        foreach (var control in settingControls.Where(c => c.AccessibleName == "Show current objective on map"))
            control.Enabled = snapshot is not null && !running && map && edited.NavigationMap;
        mapCapability.Text = map ? string.Empty : "Update the selected native build on Setup to use the current-area map and its shortcuts.";
        apply.Enabled = snapshot is not null && !running && dirty;
        revert.Enabled = snapshot is not null && !running && dirty;
        // Launching needs a ready profile, nothing running and no unapplied edits.
        play.Enabled = ready && !running && !dirty;
        original.Enabled = ready && !running && !dirty;
        // Both previews are refused for source profiles.
        wide.Enabled = ready && !running && !dirty && snapshot is not null && !PublicSetupService.IsSourceProfile(snapshot.ProfileDirectory);
        hd.Enabled = ready && !running && !dirty && snapshot is not null && !PublicSetupService.IsSourceProfile(snapshot.ProfileDirectory);
        resume.Enabled = ready && !running && !dirty && checkpoints.SelectedItem is SaveChoice;
        foreach (var control in launchButtons) control.Enabled = ready && !running && !dirty;
        checkpoints.Enabled = snapshot is not null && !running;
        refresh.Enabled = snapshot is not null && !running && !dirty;
        // Setup actions are allowed only when nothing is running, nothing is busy and there are no
        // unapplied edits.
        SetSetupEnabled(!running && !dirty && !busy && !helperRunning);
        // While the game runs, this overrides any status written during the same call, and it is
        // repeated every tick.
        if (gameRunning)
        {
            statusTitle.Text = "Game is running";
            statusTitle.ForeColor = Theme.Accent;
            status.Text = "Close the game before changing settings or opening another session.";
        }
    }

    /// <summary>
    /// Error messages use the danger colour, all others the accent colour.
    /// </summary>
    private void SetStatus(string title, string message, bool error = false)
    {
        statusTitle.Text = title;
        statusTitle.ForeColor = error ? Theme.Danger : Theme.Accent;
        status.Text = message;
    }

    /// <summary>
    /// Hotkeys page: two behaviour toggles, a table of single-slot actions, and a slot picker that
    /// points one shared Load/Save table at any of twenty slots.
    /// </summary>
    private void BuildHotkeys()
    {
        var page = Page("hotkeys", "Hotkeys", "Choose keyboard and controller shortcuts. Changes apply on your next launch.");
        AddCheck(page, "Fast-forward is a toggle", s => s.FastForwardToggle, (s, v) => s.FastForwardToggle = v);
        page.Add(Theme.Text("Off: hold the assigned button to fast-forward. On: press once to start and again to stop. Movement boost always uses a held button.", 10, Theme.Muted), 18);
        page.Add(Theme.Text("Default movement boost: Left Shift / left trigger. Default fast-forward: Tab / right trigger. Existing explicit bindings take precedence.", 10, Theme.Muted), 12);
        AddCheck(page, "Legacy controller menu gestures", s => s.LegacyControllerGestures, (s, v) => s.LegacyControllerGestures = v);
        page.Add(Theme.Text("Allows Select + R for the checkpoint menu and Select + right-stick click for rewind. Turn off to use those combinations for your own shortcuts.", 10, Theme.Muted), 12);
        page.Add(Theme.Text("Current-area map: M / Back (Select) + left-stick click by default. Existing explicit map bindings win. Choose an unused key or controller chord when changing bindings; legacy menu gestures stay as you configured them.", 10, Theme.Muted), 12);
        page.Add(Theme.Text("Keyboard names accept Ctrl+, Alt+ and Shift+ chords. Controller names follow SDL/Xbox labels; L1/R1 are bumpers, L2/R2 are triggers, L3/R3 are stick clicks. You can type a chord such as Back+R1. None leaves an action unbound.", 10, Theme.Muted), 18);

        var table = BindingGrid();
        // Only actions with one slot go in the main table; Load and Save are edited per slot
        // below.
        foreach (var action in HotkeyCatalog.Actions.Where(a => a.Slots == 1))
        {
            // Each setter replaces the binding with a copy that changes only the keyboard or only
            // the controller part.
            BindingRow(table, action.Label,
                s => s.HotkeyBindings[action.Id].Keyboard, (s, v) => s.HotkeyBindings[action.Id] = s.HotkeyBindings[action.Id] with { Keyboard = v },
                s => s.HotkeyBindings[action.Id].Controller, (s, v) => s.HotkeyBindings[action.Id] = s.HotkeyBindings[action.Id] with { Controller = v });
        }
        page.Add(table, 22);
        Section(page, "Checkpoint shortcuts", "Select any of the twenty slots to edit its individual save/load bindings. Loading replaces the current game state; bind deliberately.");
        var slots = Theme.Combo(190);
        slots.AccessibleName = "Checkpoint shortcut slot";
        // Slots are shown as 1 to 20 but addressed by SelectedIndex 0 to 19 in GetSlot and
        // SetSlot.
        slots.Items.AddRange(Enumerable.Range(1, 20).Select(i => (object)("Slot " + i)).ToArray());
        slots.SelectedIndex = 0;
        page.Add(slots, 12);
        var slotTable = BindingGrid();
        foreach (var action in HotkeyCatalog.Actions.Where(a => a.Id is "Load" or "Save"))
        {
            // The getters and setters read slots.SelectedIndex when they run, so the same two rows
            // edit whichever slot is currently chosen.
            BindingRow(slotTable, action.Label,
                s => HotkeyCatalog.GetSlot(s.HotkeyBindings[action.Id].Keyboard, slots.SelectedIndex),
                (s, v) => s.HotkeyBindings[action.Id] = s.HotkeyBindings[action.Id] with { Keyboard = HotkeyCatalog.SetSlot(s.HotkeyBindings[action.Id].Keyboard, slots.SelectedIndex, action.Slots, v) },
                s => HotkeyCatalog.GetSlot(s.HotkeyBindings[action.Id].Controller, slots.SelectedIndex),
                (s, v) => s.HotkeyBindings[action.Id] = s.HotkeyBindings[action.Id] with { Controller = HotkeyCatalog.SetSlot(s.HotkeyBindings[action.Id].Controller, slots.SelectedIndex, action.Slots, v) });
        }
        // Switching slot re-runs every populate action with `loading` set, so the rows show the
        // new slot's bindings without marking anything dirty.
        slots.SelectedIndexChanged += (_, _) =>
        {
            if (slots.SelectedIndex < 0) return;
            bool wasLoading = loading;
            loading = true;
            foreach (var action in populate) action(edited);
            loading = wasLoading;
        };
        // The slot picker is disabled along with the settings while anything is running.
        settingControls.Add(slots);
        page.Add(slotTable, 14);
        page.Add(Theme.Text("Avoid assigning the same button to different actions. Use a controller chord when your face buttons are already used by the game. Escape remains available to close overlays even after a rebind.", 10, Theme.Muted), 0);
    }

    /// <summary>
    /// The keyboard column reads GameplayKeys["player1:&lt;name&gt;"]; the controller column reads
    /// position `index` of the "Controls" controller binding, written back with a slot count of 12.
    /// The third name in GameplayOrder, for instance, uses index 2.
    /// </summary>
    private void BuildGameplayBindings(PageColumn page)
    {
        Section(page, "Game buttons", "These are SNES button names. A keyboard binding is one key; controller bindings can use chords.");
        var table = BindingGrid();
        foreach (var (name, index) in HotkeyCatalog.GameplayOrder.Select((name, i) => (name, i)))
        {
            string id = "player1:" + name;
            BindingRow(table, name.ToUpperInvariant(), s => s.GameplayKeys[id], (s, v) => s.GameplayKeys[id] = v,
                s => HotkeyCatalog.GetSlot(s.HotkeyBindings["Controls"].Controller, index), (s, v) => s.HotkeyBindings["Controls"] = s.HotkeyBindings["Controls"] with { Controller = HotkeyCatalog.SetSlot(s.HotkeyBindings["Controls"].Controller, index, 12, v) });
        }
        page.Add(table, 16);
    }

    /// <summary>
    /// Three fixed-width columns of 175, 240 and 210 pixels, with the header in row 0.
    /// </summary>
    private static TableLayoutPanel BindingGrid()
    {
        var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Margin = Padding.Empty, BackColor = Theme.Canvas };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        grid.RowCount = 1;
        grid.Controls.Add(Theme.Text("Action", 10, Theme.Muted), 0, 0);
        grid.Controls.Add(Theme.Text("Keyboard", 10, Theme.Muted), 1, 0);
        grid.Controls.Add(Theme.Text("Controller", 10, Theme.Muted), 2, 0);
        return grid;
    }

    /// <summary>
    /// Appends one row with an action title and editable keyboard and controller combo boxes.
    /// </summary>
    private void BindingRow(TableLayoutPanel grid, string title,
        Func<GameSettings, string> keyboard, Action<GameSettings, string> setKeyboard,
        Func<GameSettings, string> controller, Action<GameSettings, string> setController)
    {
        // The post-increment returns the old count as the new row index: a fresh grid has RowCount
        // 1, so the first row goes to row 1 and RowCount becomes 2.
        int row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(Theme.Text(title, 10, Theme.Ink), 0, row);
        foreach (int column in new[] { 1, 2 })
        {
            var combo = Theme.Combo(column == 1 ? 220 : 190);
            // DropDown allows typed chords not in the list. TextChanged fires on each keystroke,
            // so typing "Back+R1" writes each partial text into `edited` in turn.
            combo.DropDownStyle = ComboBoxStyle.DropDown;
            // This name is what UpdateEnabled matches for capability gating.
            combo.AccessibleName = title + (column == 1 ? " keyboard" : " controller");
            combo.Margin = new(0, 0, 10, 8);
            combo.Items.AddRange(column == 1 ? HotkeyCatalog.KeyboardChoices : HotkeyCatalog.ControllerChoices);
            var get = column == 1 ? keyboard : controller;
            var set = column == 1 ? setKeyboard : setController;
            populate.Add(s => combo.Text = get(s));
            combo.TextChanged += (_, _) => { if (!loading) { set(edited, combo.Text); MarkDirty(); } };
            settingControls.Add(combo);
            grid.Controls.Add(combo, column, row);
        }
    }
    /// <summary>
    /// Display page: three presentation presets, window size, pixel shape, scale, synchronization,
    /// renderer and individual toggles.
    /// </summary>
    private void BuildDisplay()
    {
        var page = Page("display", "Display", "Choose original pixels, enhanced pixels or experimental widescreen. Apply before launching.");
        Section(page, "Presentation choices", "These buttons change pixel enhancement and the two widescreen settings only. Your rewards, controls, sound and other options stay as chosen.");
        var originalPixels = Theme.Button("Original pixels", false, 175);
        var enhancedPixels = Theme.Button("Enhanced pixels", false, 180);
        var experimentalWide = Theme.Button("Experimental widescreen", false, 260);
        // The presets set (enhanced, widescreen) to (off, off), (on, off) and (on, on).
        originalPixels.Click += (_, _) => SetPresentation(false, false);
        enhancedPixels.Click += (_, _) => SetPresentation(true, false);
        experimentalWide.Click += (_, _) => SetPresentation(true, true);
        // The preset buttons are disabled along with the settings while anything is running.
        settingControls.AddRange([originalPixels, enhancedPixels, experimentalWide]);
        page.Add(Theme.Row(originalPixels, enhancedPixels, experimentalWide), 9);
        var choice = Theme.Text(string.Empty, 11, Theme.Accent, FontStyle.Bold);
        choice.AccessibleName = "Current presentation choice";
        // Each preset is marked only when all three flags match it exactly; other combinations are
        // described as custom, e.g. enhancement on, terrain margins on and actors off gives
        // "Custom: pixel enhancement on, terrain margins on, additional actors off". It runs on
        // populate and after each edit.
        Action<GameSettings> updateChoice = (s) =>
        {
            originalPixels.Selected = !s.EnhancedPixels && !s.ExperimentalFieldWide && !s.ExperimentalFieldActors;
            enhancedPixels.Selected = s.EnhancedPixels && !s.ExperimentalFieldWide && !s.ExperimentalFieldActors;
            experimentalWide.Selected = s.EnhancedPixels && s.ExperimentalFieldWide && s.ExperimentalFieldActors;
            choice.Text = originalPixels.Selected ? "Original pixels, original viewport" :
                enhancedPixels.Selected ? "Enhanced pixels, original viewport" :
                experimentalWide.Selected ? "Enhanced pixels with experimental widescreen" :
                $"Custom: pixel enhancement {(s.EnhancedPixels ? "on" : "off")}, terrain margins {(s.ExperimentalFieldWide ? "on" : "off")}, additional actors {(s.ExperimentalFieldActors ? "on" : "off")}";
            originalPixels.Invalidate();
            enhancedPixels.Invalidate();
            experimentalWide.Invalidate();
        };
        populate.Add(updateChoice);
        presentationHints.Add(updateChoice);
        page.Add(choice, 18);
        page.Add(Theme.Text("Original pixels preserves the original artwork at your chosen window size. Enhanced pixels smooths pixel edges. Widescreen expands supported scenes; unsupported scenes keep the centered original view and side bars.", 10, Theme.Muted), 16);
        Section(page, "Fullscreen and smooth presentation");
        AddCheck(page, "Start in fullscreen", s => s.Fullscreen, (s, v) => s.Fullscreen = v);
        AddShortcutHints(page, "Fullscreen");
        page.Add(Theme.Text("Default fullscreen shortcuts: F11, F12 or Alt+Enter. Assign a controller button or chord on Hotkeys. Your current shortcuts appear above.", 10, Theme.Muted), 12);
        var changeHotkeys = Theme.Button("Change fullscreen hotkeys", false, 260);
        changeHotkeys.Click += (_, _) => ShowPage("hotkeys");
        page.Add(changeHotkeys, 18);
        var window = Theme.Combo(310);
        window.AccessibleName = "Windowed resolution";
        string[] sizes = ["Auto", "1280x720", "1600x900", "1920x1080", "2560x1440", "3840x2160"];
        // The list is rebuilt on every populate; a stored size not in the list, such as
        // "1024x768", is appended so it can still be selected and shown.
        populate.Add(s =>
        {
            window.Items.Clear();
            window.Items.AddRange(sizes);
            if (!window.Items.Contains(s.WindowSize)) window.Items.Add(s.WindowSize);
            window.SelectedItem = s.WindowSize;
        });
        window.SelectedIndexChanged += (_, _) =>
        {
            if (!loading && window.SelectedItem is string value)
            {
                edited.WindowSize = value;
                MarkDirty();
            }
        };
        settingControls.Add(window);
        page.Add(Theme.Text("Windowed resolution", 11, Theme.Ink, FontStyle.Bold), 6);
        page.Add(window, 10);
        page.Add(Theme.Text("Choose an exact window size, or Auto to use Window scale below. Fullscreen uses your display. The picture keeps its selected pixel shape with bars where needed.", 10, Theme.Muted), 18);
        var aspect = Theme.Combo(310);
        aspect.AccessibleName = "Pixel shape";
        string[] aspectValues = ["4:3", "8:7", "1:1"];
        string[] aspectLabels = ["Original CRT shape", "Square pixels", "Square frame"];
        // Accepts several spellings of each shape. Any other stored value, such as "16:10", is
        // shown as a fourth entry "Existing: 16:10" and selected.
        populate.Add(s =>
        {
            aspect.Items.Clear();
            aspect.Items.AddRange(aspectLabels);
            int selected = s.DisplayAspect.ToLowerInvariant() switch
            {
                "4:3" or "crt" or "0" => 0,
                "8:7" or "squarepixels" or "1" => 1,
                "1:1" or "squareframe" or "2" => 2,
                _ => -1,
            };
            if (selected < 0) { aspect.Items.Add("Existing: " + s.DisplayAspect); selected = 3; }
            aspect.SelectedIndex = selected;
        });
        aspect.SelectedIndexChanged += (_, _) =>
        {
            // Choosing that fourth entry does nothing, so the existing value is kept unless a
            // known shape is picked.
            if (loading || aspect.SelectedIndex < 0 || aspect.SelectedIndex > 2) return;
            edited.DisplayAspect = aspectValues[aspect.SelectedIndex];
            MarkDirty();
        };
        settingControls.Add(aspect);
        page.Add(Theme.Text("Pixel shape", 11, Theme.Ink, FontStyle.Bold), 6);
        page.Add(aspect, 10);
        page.Add(Theme.Text("Original CRT shape keeps the game's traditional proportions. Square pixels fits the wide canvas more closely to 16:9. Pixel shape and window size do not add scenery; use Widescreen for supported scenes.", 10, Theme.Muted), 18);
        AddNumber(page, "Window scale", "Used when Windowed resolution is Auto.", 1, 8, 1, s => s.WindowScale, (s, v) => s.WindowScale = v);
        AddCheck(page, "Synchronize presentation with the display", s => s.VSync, (s, v) => s.VSync = v);
        var renderer = Theme.Combo(280);
        renderer.Items.AddRange(new object[] { "Direct3D 11", "OpenGL", "Software" });
        renderer.AccessibleName = "Graphics renderer";
        // Any renderer other than opengl or software shows as Direct3D 11, while the stored value
        // is only replaced with "direct3d11" if the user changes the selection.
        populate.Add(s => renderer.SelectedIndex = s.Renderer.ToLowerInvariant() switch { "opengl" => 1, "software" => 2, _ => 0 });
        renderer.SelectedIndexChanged += (_, _) =>
        {
            if (!loading && renderer.SelectedIndex >= 0)
            {
                edited.Renderer = renderer.SelectedIndex switch { 1 => "opengl", 2 => "software", _ => "direct3d11" };
                MarkDirty();
            }
        };
        settingControls.Add(renderer);
        page.Add(Theme.Text("Graphics renderer", 11, Theme.Ink, FontStyle.Bold), 6);
        page.Add(renderer, 10);
        var synchronized = Theme.Button("Use synchronized Direct3D 11", false, 320);
        // Does nothing when Direct3D 11 with synchronization is already set. Otherwise it sets
        // both and repopulates with `loading` set, so the renderer list and checkbox show the
        // change without raising their own edits; MarkDirty then records it once.
        synchronized.Click += (_, _) =>
        {
            if (!CanEditPresentation() || (edited.Renderer == "direct3d11" && edited.VSync)) return;
            edited.Renderer = "direct3d11";
            edited.VSync = true;
            PopulateEditedSettings();
            MarkDirty();
        };
        settingControls.Add(synchronized);
        page.Add(synchronized, 8);
        page.Add(Theme.Text("Direct3D 11 with synchronization is the tested Windows default. This button changes only the renderer and synchronization; audio and other choices stay intact.", 10, Theme.Muted), 18);

        Section(page, "Individual options");
        AddCheck(page, "Enhance pixel edges", s => s.EnhancedPixels, (s, v) => s.EnhancedPixels = v);
        // Checked only when both widescreen flags are on; changing it writes both flags to the
        // same value.
        AddCheck(page, "Widescreen (experimental)", s => s.ExperimentalFieldWide && s.ExperimentalFieldActors, (s, v) => s.ExperimentalFieldWide = s.ExperimentalFieldActors = v);
        page.Add(Theme.Text("Widescreen remains off unless you enable it. Terrain and actors expand together when chosen here. Some large or composite actors and later scenes remain unqualified. Original View on Play restores the original viewport for that launch.", 10, Theme.Muted), 12);
        // Registered as a launch button rather than a setting, so it follows the launch enable
        // rule.
        var preview = Theme.Button("Open Likado preview", false, 225);
        preview.Click += (_, _) => Launch(LaunchMode.WidescreenPreview);
        page.Add(preview, 0);
        launchButtons.Add(preview);
    }

    /// <summary>
    /// Allows an edit only when a profile is loaded, nothing is loading, busy, building or running,
    /// and the game is not running; a failed game check is reported and counts as not allowed.
    /// </summary>
    private bool CanEditPresentation()
    {
        if (snapshot is null || loading || busy || helperRunning || sourceBuildRunning) return false;
        try { return !ProfileService.IsGameRunning(snapshot); }
        catch (Exception exception) { SetStatus("Game status could not be read", exception.Message, true); return false; }
    }

    /// <summary>
    /// Does nothing if the flags already match the requested preset; otherwise updates them,
    /// repopulates and marks the settings dirty.
    /// </summary>
    private void SetPresentation(bool enhanced, bool expanded)
    {
        if (!CanEditPresentation() || (edited.EnhancedPixels == enhanced && edited.ExperimentalFieldWide == expanded && edited.ExperimentalFieldActors == expanded)) return;
        edited.EnhancedPixels = enhanced;
        edited.ExperimentalFieldWide = edited.ExperimentalFieldActors = expanded;
        PopulateEditedSettings();
        MarkDirty();
    }

    /// <summary>
    /// Shows the current bindings for the given action ids. Single throws if an id is not in
    /// HotkeyCatalog.Actions, and a profile without a binding for an action falls back to the
    /// catalog defaults.
    /// </summary>
    private void AddShortcutHints(PageColumn page, params string[] actions)
    {
        var hint = Theme.Text(string.Empty, 10, Theme.Muted);
        hint.AccessibleName = "Current shortcuts: " + string.Join(",", actions);
        Action<GameSettings> update = s =>
        {
            hint.Text = string.Join("\n", actions.Select(id =>
            {
                var action = HotkeyCatalog.Actions.Single(a => a.Id == id);
                var binding = s.HotkeyBindings.GetValueOrDefault(id) ?? new HotkeyBinding(action.Keyboard, action.Controller);
                // Unbound entries read "unassigned"; otherwise "F11,F12,Alt+Return" is displayed
                // as "F11, F12, Alt+Enter".
                var keyboard = HotkeyCatalog.IsUnbound(binding.Keyboard) ? "unassigned" : binding.Keyboard.Replace("Alt+Return", "Alt+Enter").Replace(",", ", ");
                var controller = HotkeyCatalog.IsUnbound(binding.Controller) ? "unassigned" : binding.Controller.Replace(",", ", ");
                return $"{action.Label}: keyboard {keyboard}  |  controller {controller}";
            }));
        };
        // Registered for both populate and edits, so the hint follows binding changes before they
        // are applied.
        populate.Add(update);
        presentationHints.Add(update);
        page.Add(hint, 14);
    }

    /// <summary>
    /// Builds the Setup page and wires ROM selection, source build, build adoption, profile update
    /// and rollback.
    /// </summary>
    private void BuildSetup()
    {
        var page = Page("setup", "Setup", "Select your owned ROM and build a private local game. No original game data is downloaded or included.");
        page.Add(Theme.Text("Clean unheadered USA ROM", 14, Theme.Ink, FontStyle.Bold), 8);
        page.Add(setupRom, 8);
        page.Add(chooseRom, 14);
        page.Add(Theme.Text("The exact USA release is validated by size and SHA-256. Your selected file stays in its original location and is read only.", 10, Theme.Muted), 18);
        Section(page, "Build prerequisites", "Install Git, Python 3.11+, Rust/Cargo, CMake, Ninja and a working Windows Clang toolchain on PATH. BUILDING.md describes the developer setup. Missing tools are reported in the build diagnostics.");
        page.Add(buildSource, 20);
        Section(page, "Existing source builds", "Use a successful local compilation without borrowing a private qualification receipt. Every adoption creates a new isolated profile.");
        page.Add(sourceBuilds, 8);
        page.Add(refreshBuilds, 8);
        page.Add(useBuild, 18);
        page.Add(Theme.Text("Source builds are gameplay unqualified until tested. Play starts at the title; this setup does not import another installation's saves.", 10, Theme.Muted), 18);
        Section(page, "Preserve a source profile", "Update clones the selected source profile's settings and saves into a new folder with the selected build. The old folder is retained. Different executables require declared save compatibility; fresh adoption above starts without imported progress.");
        page.Add(updateProfile, 8);
        page.Add(rollbackProfile, 8);
        page.Add(updateHint, 18);
        page.Add(setupDiagnostics, 12);

        // The validated path returned by PublicSetupService replaces the text box; a rejected file
        // leaves the previous text unchanged.
        chooseRom.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Choose your clean USA ROM",
                Filter = "SNES ROM (*.sfc;*.smc)|*.sfc;*.smc|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try { setupRom.Text = PublicSetupService.ValidateRom(dialog.FileName); SetStatus("ROM validated", "The selected file stays in place. Build source or use an existing compilation.", false); }
            catch (Exception exception) { SetStatus("ROM not supported", exception.Message, true); }
        };
        refreshBuilds.Click += (_, _) => RefreshSourceBuilds();
        // Runs the profile update synchronously on the UI thread, then switches to the new
        // profile. `busy` is cleared before SelectSourceProfile because ReloadProfile does nothing
        // while it is set.
        updateProfile.Click += (_, _) =>
        {
            try
            {
                if (snapshot is null || sourceBuilds.SelectedItem is not SourceBuild build)
                    throw new InvalidOperationException("Choose a source profile and a local compilation.");
                busy = true;
                UpdateEnabled();
                string updated = ProfileUpdateService.Update(snapshot, build.ReceiptPath);
                busy = false;
                SelectSourceProfile(updated);
                ShowPage("setup");
                SetStatus("Source profile updated", "Settings and saves were copied and verified. The previous folder remains available; compilation is verified and gameplay remains unqualified.", false);
            }
            catch (Exception exception)
            { SetStatus("Profile update refused", exception.Message, true); }
            finally { busy = false; UpdateEnabled(); }
        };
        // Switches back to the predecessor profile that ProfileUpdateService reports, clearing
        // `busy` first for the same reason.
        rollbackProfile.Click += (_, _) =>
        {
            try
            {
                if (snapshot is null) throw new InvalidOperationException("Choose the updated source profile.");
                busy = true;
                UpdateEnabled();
                string previous = ProfileUpdateService.Rollback(snapshot);
                busy = false;
                SelectSourceProfile(previous);
                ShowPage("setup");
                SetStatus("Previous profile selected", "Both profiles and their separate progress are retained. Rollback switches the selection; it does not merge newer saves into the older folder.", false);
            }
            catch (Exception exception)
            { SetStatus("Profile rollback refused", exception.Message, true); }
            finally { busy = false; UpdateEnabled(); }
        };
        // Adopts the selected compilation with the current ROM path and selects the resulting
        // profile.
        useBuild.Click += (_, _) =>
        {
            try
            {
                if (sourceBuilds.SelectedItem is not SourceBuild build) throw new InvalidOperationException("Choose an existing source compilation.");
                var profilePath = PublicSetupService.AdoptBuild(root, build.ReceiptPath, setupRom.Text);
                SelectSourceProfile(profilePath);
            }
            catch (Exception exception) { SetStatus("Build could not be selected", exception.Message, true); }
        };
        // The ROM is validated before any flag is set; a rejection goes to the catch, and the
        // finally block still resets the flags.
        buildSource.Click += async (_, _) =>
        {
            if (sourceBuildRunning) return;
            try
            {
                PublicSetupService.ValidateRom(setupRom.Text);
                // All three flags make UpdateEnabled treat the build as running, which locks
                // settings, launching and setup.
                sourceBuildRunning = helperRunning = busy = true;
                setupCancellation = new CancellationTokenSource();
                setupDiagnostics.Clear();
                SetStatus("Building private local source", "Generation and compilation may take several minutes. Progress and full local log paths appear here.", false);
                UpdateEnabled();
                // Created on the UI thread, so each reported line is posted back there. Once the
                // log exceeds 180,000 characters, only its last 120,000 are kept.
                var progress = new Progress<string>(line =>
                {
                    if (Disposing || IsDisposed) return;
                    if (setupDiagnostics.TextLength > 180_000)
                        setupDiagnostics.Text = setupDiagnostics.Text[^120_000..];
                    setupDiagnostics.AppendText(line + Environment.NewLine);
                });
                // Returns the path of the profile the build produced, which then becomes the
                // current selection.
                string selected = await PublicSetupService.BuildAsync(root, setupRom.Text, progress, setupCancellation.Token);
                if (!IsDisposed && !Disposing)
                {
                    helperRunning = busy = sourceBuildRunning = false;
                    SelectSourceProfile(selected);
                    RefreshSourceBuilds();
                }
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed && !Disposing) SetStatus("Build stopped", "Partial build output and existing profiles are preserved.", true);
            }
            catch (Exception exception)
            {
                if (!IsDisposed && !Disposing) { setupDiagnostics.AppendText(exception.Message + Environment.NewLine); SetStatus("Source build did not finish", exception.Message, true); }
            }
            finally
            {
                sourceBuildRunning = helperRunning = busy = false;
                setupCancellation?.Dispose();
                setupCancellation = null;
                if (!IsDisposed && !Disposing) UpdateEnabled();
            }
        };
        // Closing the window cancels a build that is still running.
        FormClosing += (_, _) => setupCancellation?.Cancel();
        // Prefills the ROM path when the current profile has a source-profile.json; a read failure
        // is shown in the diagnostics box.
        try
        {
            if (File.Exists(Path.Combine(profile, "source-profile.json")))
                setupRom.Text = PublicSetupService.ReadProfile(profile).RomPath;
        }
        catch (Exception exception) { setupDiagnostics.Text = exception.Message; }
        RefreshSourceBuilds();
        var selectionProblem = PublicSetupService.GetSelectionProblem(root);
        if (selectionProblem is not null) setupDiagnostics.AppendText(selectionProblem + Environment.NewLine);
    }
    /// <summary>
    /// `profile` is replaced before ReloadProfile so the load reads the new folder; the "selected"
    /// status is shown only if that load succeeded.
    /// </summary>
    private void SelectSourceProfile(string selectedProfile)
    {
        profile = selectedProfile;
        ReloadProfile();
        RefreshUpdateState();
        ShowPage("play");
        if (snapshot is not null) SetStatus("Source build selected", "Fresh isolated profile ready. Compilation is verified; gameplay remains unqualified. Start at the title to test it.", false);
    }

    /// <summary>
    /// Lists discovered compilations and selects the first; a discovery failure replaces the
    /// diagnostics text with its message.
    /// </summary>
    private void RefreshSourceBuilds()
    {
        try
        {
            sourceBuilds.Items.Clear();
            foreach (var build in PublicSetupService.DiscoverBuilds(root)) sourceBuilds.Items.Add(build);
            if (sourceBuilds.Items.Count > 0) sourceBuilds.SelectedIndex = 0;
            RefreshUpdateState();
        }
        catch (Exception exception) { setupDiagnostics.Text = exception.Message; }
    }

    /// <summary>
    /// Caches whether a rollback exists for the current profile and names its predecessor folder.
    /// </summary>
    private void RefreshUpdateState()
    {
        var rollback = ProfileUpdateService.GetRollback(root, profile);
        rollbackAvailable = rollback is not null;
        updateHint.Text = rollback is null
            ? "No verified previous source profile is selected. Update creates a retained predecessor without importing owner saves."
            : "Previous profile: " + Path.GetFileName(rollback.PreviousProfile) + ". Its earlier progress stays separate from progress in the current folder.";
    }

    /// <summary>
    /// A running source build forces every setup control off. Update additionally needs the current
    /// profile to be a source profile and a compilation to be selected; rollback needs a cached
    /// predecessor.
    /// </summary>
    private void SetSetupEnabled(bool enabled)
    {
        enabled &= !sourceBuildRunning;
        foreach (var control in new Control[] { setupRom, sourceBuilds, chooseRom, buildSource, useBuild, refreshBuilds }) control.Enabled = enabled;
        updateProfile.Enabled = enabled && PublicSetupService.IsSourceProfile(profile) && sourceBuilds.SelectedItem is SourceBuild;
        rollbackProfile.Enabled = enabled && rollbackAvailable;
    }

    /// <summary>
    /// Combo-box item for one checkpoint; ToString supplies the text shown in the list.
    /// </summary>
    private sealed record SaveChoice(SaveEntry Entry)
    {
        public override string ToString() => $"{Entry.Label}  ({Entry.LastWriteTimeUtc.ToLocalTime():g})";
    }

    /// <summary>
    /// One catalog entry; a target above 1 makes locked entries show numeric progress.
    /// </summary>
    private sealed record AchievementDefinition(string Id, string Title, string Description, uint Target);
}
