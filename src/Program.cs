/*
 * Reads the command-line switches and runs exactly one mode: preparing the launcher, one of
 * several headless test suites, a launch check that starts a child process and saves its exit code
 * and output as JSON, GUI tests run on a hidden main form, page screenshots, or the normal
 * companion window. The first switch that matches in the order below wins, so a command line with
 * several mode switches runs only the earliest branch. Value reads switch arguments and FindRoot
 * finds the project folder when no --root is given. Failures become a JSON report in test modes,
 * console text for launcher preparation, or a message box otherwise.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Globalization;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Computed before the try block so the catch handler can decide, even after a failure in
        // argument parsing, whether to write a JSON error report or show a dialog.
        bool machineReport = args.Contains("--capture") || args.Contains("--self-test") ||
            args.Contains("--public-self-test") || args.Contains("--profile-update-test") ||
            args.Contains("--qol-ui-test") ||
            args.Contains("--presentation-ui-test") || args.Contains("--map-ui-test") ||
            args.Contains("--launch-test") || args.Contains("--ui-test") ||
            args.Contains("--visible-test");
        try
        {
            // Value throws when a switch is present but has no value, so a bare --root lands in
            // the catch handler like any other failure.
            string root = Path.GetFullPath(Value("--root", args) ?? FindRoot());
            string? requestedProfile = Value("--profile", args);
            // Checked before any other mode; the catch handler prints this mode's errors to the
            // console instead of writing a report.
            if (args.Contains("--recomplauncher-prepare"))
                return RecompLauncherPrepare.Run(root, Value("--rom", args));
            string? updateTest = Value("--profile-update-test", args);
            if (updateTest is not null)
            {
                // This branch returns before the Initialize call further down, so it initializes
                // the application configuration itself.
                ApplicationConfiguration.Initialize();
                return ProfileUpdateTests.Run(
                    root,
                    Path.GetFullPath(updateTest),
                    Value("--rom", args) ?? throw new ArgumentException("Update tests require an owned ROM path."),
                    Value("--checkpoint", args));
            }
            string? publicTest = Value("--public-self-test", args);
            if (publicTest is not null)
                return PublicSetupTests.Run(root, Path.GetFullPath(publicTest), Value("--rom", args));
            string? test = Value("--self-test", args);
            if (test is not null)
                return CoreTests.Run(root, Path.GetFullPath(test));
            string? launchTest = Value("--launch-test", args);
            if (launchTest is not null)
            {
                ProfileSnapshot snapshot = ProfileService.Load(root, requestedProfile);
                // Parsing ignores case, so "resume" and "Resume" both match; an unknown name
                // throws and is reported as a failure.
                var launchMode = Enum.Parse<LaunchMode>(launchTest, true);
                // Defaults to 180 frames; "0", "1000001" and "abc" are all rejected by the range
                // check below.
                string frames = Value("--verify-frames", args) ?? "180";
                if (!int.TryParse(frames, out int parsedFrames) || parsedFrames is < 1 or > 1_000_000)
                    throw new ArgumentException("Verify frames must be 1 to 1000000.");
                ProcessStartInfo info;
                // A source profile runs from a throwaway copy, with the frame count and dummy SDL
                // video and audio drivers passed through environment variables; any other profile
                // gets the count as a -VerifyFrames argument.
                if (PublicSetupService.IsSourceProfile(snapshot.ProfileDirectory))
                {
                    var (runDirectory, checkpoint) = PrepareSourceLaunchTest(
                        snapshot,
                        launchMode,
                        Value("--save", args));
                    // The snapshot is reloaded from the run directory so BuildLaunch points at the
                    // copied files, and the default report path below also ends up in that copy.
                    snapshot = ProfileService.Load(root, runDirectory);
                    info = ProfileService.BuildLaunch(snapshot, new LaunchRequest(
                        launchMode,
                        checkpoint));
                    info.Environment["SNESRECOMP_RUN_FRAMES"] = parsedFrames.ToString(CultureInfo.InvariantCulture);
                    info.Environment["SDL_VIDEODRIVER"] = "dummy";
                    info.Environment["SDL_AUDIODRIVER"] = "dummy";
                }
                else
                {
                    info = ProfileService.BuildLaunch(snapshot, new LaunchRequest(
                        launchMode,
                        Value("--save", args)));
                    info.ArgumentList.Add("-VerifyFrames");
                    info.ArgumentList.Add(frames);
                }
                info.RedirectStandardOutput = info.RedirectStandardError = true;
                using var process = Process.Start(info) ??
                    throw new IOException("Launch helper did not start.");
                // Both streams are read asynchronously before waiting, so a child that fills one
                // pipe cannot stall while the parent waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Waits 60000 ms; Kill(true) stops the whole process tree before the timeout is
                // reported.
                if (!process.WaitForExit(60000))
                {
                    process.Kill(true);
                    throw new TimeoutException("Launch verification exceeded 60 seconds; the diagnostic child was stopped.");
                }
                var result = new { launchMode = launchTest, exit_code = process.ExitCode, output = output.GetAwaiter().GetResult(), error = error.GetAwaiter().GetResult() };
                File.WriteAllText(
                    Value("--report", args) ?? Path.Combine(snapshot.ProfileDirectory, "companion-launch-test.json"),
                    JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
                // The child's exit code becomes this process's exit code, whether or not the
                // report shows a failure.
                return process.ExitCode;
            }

            ApplicationConfiguration.Initialize();
            using var form = new MainForm(root, requestedProfile);
            // --setup only picks the first page shown; the modes below still run.
            if (args.Contains("--setup"))
                form.ShowPage("setup");
            string? mapReport = Value("--map-ui-test", args);
            if (mapReport is not null)
            {
                if (requestedProfile is null)
                    throw new ArgumentException("Map GUI tests require an explicit disposable source profile.");
                string olderReceipt = Value("--older-receipt", args) ??
                    throw new ArgumentException("Map GUI tests require a genuine preceding source-build receipt.");
                // Starts as failure and becomes 0 only if the test finishes without throwing;
                // closing the form in finally makes Application.Run return in every case.
                int mapResult = 1;
                form.StartPosition = FormStartPosition.Manual;
                // The form is placed far off-screen and kept out of the taskbar, so the Shown
                // event still fires and the tests run while the window stays out of view.
                form.Location = new Point(-30000, -30000);
                form.ShowInTaskbar = false;
                form.Shown += (_, _) =>
                {
                    try
                    {
                        NavigationMapUiTests.Run(
                            form,
                            root,
                            Path.GetFullPath(requestedProfile),
                            Path.GetFullPath(olderReceipt),
                            Path.GetFullPath(mapReport));
                        mapResult = 0;
                    }
                    catch (Exception ex)
                    {
                        // A failure overwrites the report path with a minimal passed=false record
                        // that holds the full exception text.
                        File.WriteAllText(mapReport, JsonSerializer.Serialize(new { passed = false, error = ex.ToString() }));
                    }
                    finally
                    {
                        form.Close();
                    }
                };
                Application.Run(form);
                return mapResult;
            }
            string? presentationReport = Value("--presentation-ui-test", args);
            // Uses the same hidden-form pattern as the map test, without the receipt requirement.
            if (presentationReport is not null)
            {
                if (requestedProfile is null)
                    throw new ArgumentException("Presentation GUI tests require an explicit disposable source profile.");
                int uiResult = 1;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.ShowInTaskbar = false;
                form.Shown += (_, _) =>
                {
                    try
                    {
                        PresentationUiTests.Run(form, root, Path.GetFullPath(requestedProfile), Path.GetFullPath(presentationReport));
                        uiResult = 0;
                    }
                    catch (Exception ex)
                    {
                        File.WriteAllText(presentationReport, JsonSerializer.Serialize(new { passed = false, error = ex.ToString() }));
                    }
                    finally
                    {
                        form.Close();
                    }
                };
                Application.Run(form);
                return uiResult;
            }
            string? qolReport = Value("--qol-ui-test", args);
            // This switch runs the hotkey UI tests, again on the hidden form.
            if (qolReport is not null)
            {
                if (requestedProfile is null)
                    throw new ArgumentException("QoL GUI tests require an explicit disposable source profile.");
                int uiResult = 1;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.ShowInTaskbar = false;
                form.Shown += (_, _) =>
                {
                    try
                    {
                        HotkeyUiTests.Run(form, root, Path.GetFullPath(requestedProfile), Path.GetFullPath(qolReport));
                        uiResult = 0;
                    }
                    catch (Exception ex)
                    {
                        File.WriteAllText(qolReport, JsonSerializer.Serialize(new { passed = false, error = ex.ToString() }));
                    }
                    finally
                    {
                        form.Close();
                    }
                };
                Application.Run(form);
                return uiResult;
            }
            string? uiReport = Value("--ui-test", args);
            if (uiReport is not null)
            {
                if (requestedProfile is null)
                    throw new ArgumentException("UI interaction tests require an explicit copied profile.");
                int uiResult = 1;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.ShowInTaskbar = false;
                form.Shown += (_, _) =>
                {
                    try
                    {
                        // Unlike the other UI tests, the report path is passed as given rather
                        // than made absolute.
                        UiTests.Run(form, root, Path.GetFullPath(requestedProfile), uiReport);
                        uiResult = 0;
                    }
                    catch (Exception ex)
                    {
                        File.WriteAllText(uiReport, JsonSerializer.Serialize(new { passed = false, error = ex.ToString() }));
                    }
                    finally
                    {
                        form.Close();
                    }
                };
                Application.Run(form);
                return uiResult;
            }

            string? capture = Value("--capture", args);
            if (capture is not null)
            {
                Directory.CreateDirectory(capture);
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-30000, -30000);
                form.ShowInTaskbar = false;
                // Each 250 ms tick shows one page and saves it, in this order, until the queue is
                // empty.
                var pages = new Queue<string>(new[] { "play", "setup", "display", "audio", "controls", "hotkeys", "enhancements", "saves" });
                using var timer = new System.Windows.Forms.Timer { Interval = 250 };
                timer.Tick += (_, _) =>
                {
                    // An empty queue stops the timer and closes the form, which ends
                    // Application.Run and returns 0.
                    if (pages.Count == 0) { timer.Stop(); form.Close(); return; }
                    string page = pages.Dequeue();
                    form.ShowPage(page);
                    form.PerformLayout();
                    form.Refresh();
                    // The bitmap matches the form's current size, and WindowPicture.Draw renders
                    // into it before it is saved as the page name plus ".png".
                    using var bitmap = new System.Drawing.Bitmap(form.Width, form.Height);
                    WindowPicture.Draw(form, bitmap);
                    bitmap.Save(Path.Combine(capture, page + ".png"));
                };
                // The timer starts only once the form has been shown, so the first capture happens
                // after the window exists.
                form.Shown += (_, _) => timer.Start();
                Application.Run(form);
                return 0;
            }

            string? visible = Value("--visible-test", args);
            // A --visible-test value takes priority over --window-report; otherwise the name uses
            // the UTC time to the millisecond plus the process id, so concurrent runs do not
            // collide.
            string windowReport = visible ?? Value("--window-report", args) ?? Path.Combine(root, "local", "companion", "logs", $"window-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.json");
            using var readiness = new WindowReadiness(form, windowReport, visible is not null);
            Application.Run(form);
            // A normal run always exits 0; only a visible test can fail, and it does so when
            // readiness did not pass.
            return visible is null || readiness.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            if (args.Contains("--recomplauncher-prepare"))
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            if (machineReport)
            {
                // The --report value is looked up directly here rather than through Value, which
                // could throw again inside the handler; without a usable value the report goes to
                // companion-error.json beside the executable.
                int index = Array.IndexOf(args, "--report");
                File.WriteAllText(
                    index >= 0 && index + 1 < args.Length ? args[index + 1] : Path.Combine(AppContext.BaseDirectory, "companion-error.json"),
                    JsonSerializer.Serialize(new { passed = false, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            }
            else
            {
                MessageBox.Show(ex.Message, "Secret of the Stars Companion", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }

    /// <summary>
    /// Builds a disposable run directory for a source-profile launch check: it copies whichever of
    /// the listed profile files exist, rewrites config.ini for headless, silent running and, for
    /// Resume, copies a hash-verified checkpoint into saves. It returns the run directory and the
    /// copied checkpoint path, which is null for modes other than Resume.
    /// </summary>
    private static (string RunDirectory, string? ContinueSave) PrepareSourceLaunchTest(
        ProfileSnapshot snapshot,
        LaunchMode mode,
        string? checkpointPath)
    {
        // A checkpoint with any other mode is rejected instead of being ignored.
        if (mode != LaunchMode.Resume && checkpointPath is not null)
            throw new ArgumentException("Checkpoint input is accepted only for explicit Resume.");
        string parent = Path.Combine(snapshot.RootDirectory, "local", "runs");
        // Each path is passed to RejectLinkedPath before it is created, copied from or read.
        PublicSetupService.RejectLinkedPath(parent);
        Directory.CreateDirectory(parent);
        // The "N" format gives 32 hex digits without hyphens, so every test run gets a fresh
        // directory.
        string run = Path.Combine(parent, "companion-launch-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(run);
        string[] owned =
        {
            "config.ini",
            "foundation.ini",
            "keybinds.ini",
            "source-profile.json",
            "SecretOfTheStarsSNESRecomp.exe",
        };
        foreach (string name in owned)
        {
            string source = Path.Combine(snapshot.ProfileDirectory, name);
            PublicSetupService.RejectLinkedPath(source);
            // Files missing from the profile are skipped, but config.ini is read right after this
            // loop, so a profile without it ends in a FileNotFoundException.
            if (File.Exists(source))
                File.Copy(source, Path.Combine(run, name), false);
        }
        string config = Path.Combine(run, "config.ini");
        var ini = new IniDocument(File.ReadAllBytes(config));
        // Forces the software renderer, windowed mode, no VSync, no audio, no autosave and no
        // frame delay, so the check can run unattended.
        ini.Set("Graphics", "Renderer", "software", false);
        ini.Set("Graphics", "Fullscreen", "0", false);
        ini.Set("Graphics", "VSync", "0", false);
        ini.Set("Sound", "EnableAudio", "0", false);
        ini.Set("General", "Autosave", "0", false);
        ini.Set("General", "DisableFrameDelay", "1", false);
        File.WriteAllBytes(config, ini.ToBytes());
        string saves = Path.Combine(run, "saves");
        Directory.CreateDirectory(saves);
        string? save = null;
        if (mode == LaunchMode.Resume)
        {
            // Matches the checkpoint against the listed saves by full path, ignoring case;
            // SingleOrDefault throws if two entries match, and with no checkpoint GetFullPath
            // receives an empty string and throws.
            SaveEntry selected = snapshot.Saves.SingleOrDefault(s =>
                string.Equals(s.Path, Path.GetFullPath(checkpointPath ?? ""), StringComparison.OrdinalIgnoreCase)) ??
                throw new InvalidOperationException("Choose a listed source-profile checkpoint for Resume test.");
            PublicSetupService.RejectLinkedPath(selected.Path);
            // The hash is checked before copying to catch a file changed since it was listed, and
            // again after copying to confirm the copy matches.
            if (PublicSetupService.HashFile(selected.Path) != selected.Sha256)
                throw new InvalidOperationException("Checkpoint changed since it was listed.");
            save = Path.Combine(saves, Path.GetFileName(selected.Path));
            File.Copy(selected.Path, save, false);
            if (PublicSetupService.HashFile(save) != selected.Sha256)
                throw new IOException("Diagnostic checkpoint copy verification failed.");
        }
        return (run, save);
    }

    private static string FindRoot()
    {
        // Walks up from the executable's directory through each parent and takes the first one
        // that contains tools/Start-Foundation.ps1.
        for (var current = new DirectoryInfo(AppContext.BaseDirectory); current is not null; current = current.Parent)
            if (File.Exists(Path.Combine(current.FullName, "tools", "Start-Foundation.ps1"))) return current.FullName;
        throw new DirectoryNotFoundException("Launch Companion from this project, or pass --root followed by the project folder.");
    }

    private static string? Value(string key, string[] args)
    {
        // Only the first occurrence of a switch counts, and its value is the next argument.
        int index = Array.IndexOf(args, key);
        if (index < 0) return null;
        // A switch in last position, or one followed by another "--" argument, throws; for example
        // "--rom --root x" fails with "Missing value for --rom".
        if (index + 1 == args.Length || args[index + 1].StartsWith("--")) throw new ArgumentException("Missing value for " + key);
        return args[index + 1];
    }
}
