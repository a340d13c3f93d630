/*
 * Drives a live MainForm and direct ProfileService calls to check the optional current-area map,
 * its objective pin and its map hotkeys against a disposable source profile. It then writes a JSON
 * report of every passed check. Each check goes through Require, which throws with the check's
 * name on the first failure or appends it to the shared cases list. No-write claims rest on hash
 * snapshots from FileSnapshot, compared later by FilesEqual. Private MainForm state is read and
 * set through reflection. Steps build on each other: the None/None map binding applied in the
 * hotkey section is still on disk when the concurrent-edit section runs.
 */
using System.Windows.Forms;
using System.Text.Json;
using System.Drawing;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

internal static class NavigationMapUiTests {
    /// <summary>
    /// The profile must sit under root/local, be a source profile and carry a .ui-test-disposable
    /// marker. The receipt must sit under root/local/source-builds and name a build version below
    /// 0.2.6. Any failed guard throws before anything is written.
    /// </summary>
    public static void Run(MainForm form, string root, string profile, string olderReceipt, string report) {
        profile = PublicSetupService.RequireInside(profile, Path.Combine(root, "local"));
        if (!PublicSetupService.IsSourceProfile(profile) || !File.Exists(Path.Combine(profile, ".ui-test-disposable")))
            throw new InvalidOperationException("Map GUI checks require an explicitly marked disposable source profile.");
        olderReceipt = PublicSetupService.RequireInside(olderReceipt, Path.Combine(root, "local", "source-builds"));
        // An unparsable version also throws. A receipt version of 0.2.5 passes, while 0.2.6 or 0.3
        // is rejected.
        if (!Version.TryParse(PublicSetupService.CheckBuild(root, olderReceipt).Version, out var oldVersion) ||
            oldVersion >= new Version(0,2,6))
            throw new InvalidOperationException("Older-build checks require a genuine source compilation preceding native0.2.6.");
        // The report's folder is created first because the map-captures folder and the final
        // report are both written inside it.
        Directory.CreateDirectory(Path.GetDirectoryName(report)!);
        // Every passed check name lands here in order, and its count becomes checkCount in the
        // report.
        var cases = new List<string>();
        // This loaded snapshot is the baseline that later settings comparisons and reverts are
        // measured against.
        var before=ProfileService.Load(root, profile);
        // Hashes of every file under saves, keyed by full path. They are compared only at the very
        // end, so the whole run must leave save data byte-identical.
        var files=Directory.EnumerateFiles(Path.Combine(profile, "saves"), "*", SearchOption.AllDirectories).ToDictionary(f=>f,f=>PublicSetupService.HashFile(f));
        Require("Actual source profile supports map edits", before.Readiness.Ready && ProfileService.SupportsNavigationMap(before), ref cases);
        var apply=Find<Button>(form,"Apply settings"); var revert=Find<Button>(form,"Revert changes");
        form.ShowPage("enhancements"); var mapBox=Find<CheckBox>(form,"Current-area map");
        Require("Enhancements exposes the enabled optional current-area map", mapBox.Enabled && mapBox.Checked==before.Settings.NavigationMap, ref cases);
        Require("Map help describes verified pins and nonpausing current-area scope", Controls(form).OfType<Label>().Any(c=>c.Text.Contains("while gameplay continues") && c.Text.Contains("no visited-area history") && c.Text.Contains("verified objective locations") && c.Text.Contains("Unavailable destinations have no pin")), ref cases);
        var objectiveBox=Find<CheckBox>(form,"Show current objective on map");
        // The objective checkbox's enabled state is expected to follow the saved map setting,
        // while its checked state keeps the saved objective value even when the map is off.
        Require("Objective choice loads without changing its value when the map is disabled", objectiveBox.Checked==before.Settings.NavigationMapObjective && objectiveBox.Enabled==before.Settings.NavigationMap, ref cases);
        // Whole-profile hashes taken before the toggle; the toggle, the pending Apply state and
        // Revert must all leave these bytes alone.
        var manufacturedMap=FileSnapshot(profile);
        // Flipping the checkbox only edits in-memory state, which is why Apply and Revert become
        // enabled without a disk change.
        mapBox.Checked=!mapBox.Checked;
        Require("Disabling the map keeps the saved objective choice", objectiveBox.Checked==before.Settings.NavigationMapObjective && objectiveBox.Enabled==mapBox.Checked, ref cases);
        Require("Map toggle waits for Apply with disk bytes intact", apply.Enabled && revert.Enabled && FilesEqual(manufacturedMap), ref cases);
        revert.PerformClick();
        // The form's private edited settings are serialized and compared with the loaded settings
        // as JSON, so any field Revert failed to restore makes the strings differ.
        Require("Map Revert restores its loaded value without writes", Json(Edited(form))==Json(before.Settings) && FilesEqual(manufacturedMap) && !apply.Enabled, ref cases);

        // Configurable hotkeys: edits stay in memory before Apply, collisions write nothing,
        // and saved bindings drive the launch environment.
        Find<Button>(form,"Change enhancement hotkeys").PerformClick();
        // These combo boxes are found after the hotkey page button is clicked, and the same
        // instances are reused for every later binding edit.
        var keyboard=Find<ComboBox>(form,"Current-area map keyboard"); var controller=Find<ComboBox>(form,"Current-area map controller");
        Require("Map keyboard and controller choices are visible and editable", keyboard.Visible && controller.Visible && keyboard.Enabled && controller.Enabled, ref cases);
        keyboard.Text="Ctrl+M"; controller.Text="Back+Guide";
        Require("Custom map bindings remain in memory before Apply", apply.Enabled && FilesEqual(manufacturedMap), ref cases);
        // Unchecking the map here means the following single Apply writes both the map-off setting
        // and the custom bindings together.
        form.ShowPage("enhancements"); mapBox.Checked=false;
        apply.PerformClick(); var customized=ProfileService.Load(root,profile);
        Require("Map setting and custom bindings round-trip", !apply.Enabled && !customized.Settings.NavigationMap && customized.Settings.HotkeyBindings["Map"]==new HotkeyBinding("Ctrl+M","Back+Guide"), ref cases);
        // A deep copy with only the two edited values put back must serialize identically to the
        // baseline, proving Apply changed nothing else.
        var mapOnlySettings=customized.Settings.DeepCopy();
        mapOnlySettings.NavigationMap=before.Settings.NavigationMap;mapOnlySettings.HotkeyBindings["Map"]=before.Settings.HotkeyBindings["Map"];
        Require("Map edits preserve every unrelated setting and custom binding", Json(mapOnlySettings)==Json(before.Settings), ref cases);
        Require("Map edits preserve legacy gesture selection and guest SELECT", customized.Settings.LegacyControllerGestures==before.Settings.LegacyControllerGestures && customized.Settings.HotkeyBindings["Controls"]==before.Settings.HotkeyBindings["Controls"], ref cases);
        // Built from the customized profile, where the map was just saved as off. Original View
        // must still emit an explicit "0" for both map variables, while Play must omit the map
        // variable entirely.
        var sourceMapOn=ProfileService.BuildLaunch(customized,new LaunchRequest(LaunchMode.OriginalView,null));
        Require("Source Original View explicitly disables the map", sourceMapOn.Environment.TryGetValue("SNESRECOMP_FOUNDATION_NAVIGATION_MAP",out var enabled) && enabled=="0", ref cases);
        Require("Source Original View explicitly disables objective pins", sourceMapOn.Environment.TryGetValue("SNESRECOMP_FOUNDATION_NAVIGATION_MAP_OBJECTIVE",out var objectiveEnabled) && objectiveEnabled=="0", ref cases);
        Require("Source Play preserves the saved map choice without an ambient override", !ProfileService.BuildLaunch(customized,new LaunchRequest(LaunchMode.Play,null)).Environment.ContainsKey("SNESRECOMP_FOUNDATION_NAVIGATION_MAP"), ref cases);
        form.ShowPage("hotkeys");
        // J is expected to collide with an existing binding. Apply must refuse, which leaves the
        // Apply button enabled and every snapshot hash unchanged.
        keyboard.Text="J";
        var beforeCollision=FileSnapshot(profile); apply.PerformClick();
        Require("Changed map keyboard collision refuses before any write", apply.Enabled && FilesEqual(beforeCollision), ref cases);
        // GetSlot with index 0 takes the first slot of Turbo's saved controller binding, so the
        // map controller deliberately duplicates a live binding.
        revert.PerformClick(); controller.Text=HotkeyCatalog.GetSlot(before.Settings.HotkeyBindings["Turbo"].Controller,0);
        beforeCollision=FileSnapshot(profile); apply.PerformClick();
        Require("Changed map controller collision refuses before any write", apply.Enabled && FilesEqual(beforeCollision), ref cases);
        // Each collision attempt starts from Revert and takes a fresh snapshot, so one refused
        // edit cannot mask the next.
        revert.PerformClick(); controller.Text="Back"; beforeCollision=FileSnapshot(profile); apply.PerformClick();
        Require("Changed map controller cannot take the existing guest SELECT button", apply.Enabled && FilesEqual(beforeCollision), ref cases);
        // A newline inside the binding text would add an extra line to an ini file, so Apply must
        // reject it before writing.
        revert.PerformClick(); keyboard.Text="Ctrl+M\nInjected=1"; beforeCollision=FileSnapshot(profile); apply.PerformClick();
        Require("Map binding injection refuses before any write", apply.Enabled && FilesEqual(beforeCollision), ref cases);
        // This None/None binding is applied and stays on disk for the rest of the run.
        revert.PerformClick(); keyboard.Text="None"; controller.Text="None"; apply.PerformClick();
        Require("Explicit unbound map choices win over defaults", !apply.Enabled && ProfileService.Load(root,profile).Settings.HotkeyBindings["Map"]==new HotkeyBinding("None","None"), ref cases);
        // The three private busy flags are set together, and UpdateEnabled is called by reflection
        // so the controls recompute their enabled state immediately.
        SetPrivate(form,"sourceBuildRunning",true); SetPrivate(form,"helperRunning",true); SetPrivate(form,"busy",true); Call(form,"UpdateEnabled");
        Require("Busy source build disables map and objective options and both hotkey controls", !mapBox.Enabled && !objectiveBox.Enabled && !keyboard.Enabled && !controller.Enabled, ref cases);
        // The flags must be cleared again, or every later UI step would find its controls
        // disabled.
        SetPrivate(form,"sourceBuildRunning",false); SetPrivate(form,"helperRunning",false); SetPrivate(form,"busy",false); Call(form,"UpdateEnabled");
        // The objective box is left out here because the map was saved off at the earlier Apply,
        // which keeps the objective box disabled.
        Require("Build completion restores map controls", mapBox.Enabled && keyboard.Enabled && controller.Enabled, ref cases);

        // A concurrent config edit makes Apply refuse and stays on disk.
        form.ShowPage("enhancements"); mapBox.Checked=true;
        // The line appended outside the form models another writer. Apply must notice that the
        // file changed since load and refuse.
        var configPath=Path.Combine(profile,"config.ini"); File.AppendAllText(configPath,"\n; concurrent map-test edit retained\n");
        // The hash is taken after the append, so equality afterwards means the external edit
        // survived and Apply wrote nothing.
        var expected=PublicSetupService.HashFile(configPath); apply.PerformClick();
        Require("Stale Apply refuses and preserves concurrent config", apply.Enabled && PublicSetupService.HashFile(configPath)==expected, ref cases);
        // Revert drops the pending map edit, and ReloadProfile re-reads the profile so the form
        // matches the externally changed config before the next section.
        revert.PerformClick(); Call(form,"ReloadProfile"); ProfileService.Load(root,profile);
        // Read now because its RomPath is needed later to adopt the older build.
        var sourceProfile=PublicSetupService.ReadProfile(profile);
        // Each tuple gives a state name, the foundation.ini lines to seed, and the map and
        // objective value the form should load. Missing keys are expected to default to on.
        foreach((var state,var foundationText,var restored) in new[]{
            ("missing","",true),
            ("explicit-off","NavigationMap=0\nNavigationMapObjective=0\n",false),
            ("explicit-on","NavigationMap=1\nNavigationMapObjective=1\n",true)}) {
            // A fresh run folder per state; the "N" format gives 32 hex digits without hyphens, so
            // repeated runs never share a folder.
            var local=Path.Combine(root,"local","runs","map-option-"+state+"-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);Directory.CreateDirectory(Path.Combine(local,"saves"));
            // Saves are not copied, so an empty saves folder is created instead. The profile's own
            // save data is never touched by these per-state runs.
            foreach(var name in new[]{"config.ini","keybinds.ini","source-profile.json","SecretOfTheStarsSNESRecomp.exe"})
                if(File.Exists(Path.Combine(profile,name))) File.Copy(Path.Combine(profile,name),Path.Combine(local,name));
            if(!File.Exists(Path.Combine(local,"keybinds.ini"))) File.WriteAllText(Path.Combine(local,"keybinds.ini"),"; synthetic missing-original-keybindings control\n[player1]\n");
            var config=Path.Combine(local,"config.ini");
            // The missing state gets a config with no Map entries at all. The other states set
            // KeyMap and GamepadMap Map entries through IniDocument, so only those keys change.
            if(state=="missing") File.WriteAllText(config,"[Graphics]\nRenderer=software\n[KeyMap]\nUnknown = Ctrl+Q ; keep\n[GamepadMap]\nUnknown = Back+Guide ; keep\n");
            else { var edits=new IniDocument(File.ReadAllBytes(config)); edits.Set("KeyMap","Map","M",false); edits.Set("GamepadMap","Map","Back+L3",false); File.WriteAllBytes(config,edits.ToBytes()); }
            // The unrelated key and its comment are later searched for as exact text, proving map
            // writes rewrite only the keys they own.
            var foundation=Path.Combine(local,"foundation.ini"); File.WriteAllText(foundation,"[Enhancements]\n"+foundationText+"Unrelated = keep ; exact comment\n"); var foundationBefore=File.ReadAllBytes(foundation);
            // Placed far off screen and hidden from the taskbar so the form can be shown and laid
            // out without appearing. The using declaration disposes it at the end of each
            // iteration.
            using var localForm=new MainForm(root,local){StartPosition=FormStartPosition.Manual,Location=new Point(-30000,-30000),ShowInTaskbar=false}; localForm.Show();
            localForm.ShowPage("enhancements"); var localMapBox=Find<CheckBox>(localForm,"Current-area map");var localObjectiveBox=Find<CheckBox>(localForm,"Show current objective on map");
            Require(state+" loads map setting without manufacturing files", localMapBox.Checked==restored && foundationBefore.SequenceEqual(File.ReadAllBytes(foundation)), ref cases);
            Require(state+" loads objective choice and preserves it while map is off", localObjectiveBox.Checked==restored && localObjectiveBox.Enabled==restored, ref cases);
            // Whatever the seeded state, the effective map binding must resolve to M and Back+L3,
            // with legacy gestures still on.
            Require(state+" loads default map bindings with SELECT and legacy gestures intact", ProfileService.Load(root,local).Settings.HotkeyBindings["Map"]==new HotkeyBinding("M","Back+L3") && ProfileService.Load(root,local).Settings.LegacyControllerGestures, ref cases);
            localMapBox.Checked=!restored; Find<Button>(localForm,"Revert changes").PerformClick();
            Require(state+" reverts without writes", localMapBox.Checked==restored && File.ReadAllBytes(foundation).SequenceEqual(foundationBefore), ref cases);
            // Hashes taken after the Revert step. A map-only Apply must leave config.ini and
            // keybinds.ini identical to these.
            var setupKeybinds=PublicSetupService.HashFile(Path.Combine(local,"keybinds.ini")); var setupConfig=PublicSetupService.HashFile(Path.Combine(local,"config.ini"));
            localMapBox.Checked=!restored; Find<Button>(localForm,"Apply settings").PerformClick();
            Require(state+" changed-only map Apply preserves comments and config bindings", ProfileService.Load(root,local).Settings.NavigationMap==!restored && File.ReadAllText(foundation).Contains("Unrelated = keep ; exact comment\n") && PublicSetupService.HashFile(Path.Combine(local,"config.ini"))==setupConfig && PublicSetupService.HashFile(Path.Combine(local,"keybinds.ini"))==setupKeybinds,ref cases);
            // Applying the original value back proves the setting can return, and leaves Apply
            // disabled when nothing is pending.
            localMapBox.Checked=restored; Find<Button>(localForm,"Apply settings").PerformClick();
            Require(state+" restores intended setting", ProfileService.Load(root,local).Settings.NavigationMap==restored && !Find<Button>(localForm,"Apply settings").Enabled,ref cases);
            // Use the already-written byte shape, then change objective only.
            localMapBox.Checked=true;Find<Button>(localForm,"Apply settings").PerformClick();var foundationBeforeObjective=File.ReadAllBytes(foundation);
            localObjectiveBox.Checked=!restored;Find<Button>(localForm,"Revert changes").PerformClick();
            Require(state+" objective Revert preserves exact bytes",localObjectiveBox.Checked==restored&&File.ReadAllBytes(foundation).SequenceEqual(foundationBeforeObjective),ref cases);
            localObjectiveBox.Checked=!restored;Find<Button>(localForm,"Apply settings").PerformClick();
            Require(state+" objective Apply changes only its explicit preference",ProfileService.Load(root,local).Settings.NavigationMapObjective==!restored&&File.ReadAllText(foundation).Contains("Unrelated = keep ; exact comment\n")&&PublicSetupService.HashFile(Path.Combine(local,"config.ini"))==setupConfig&&PublicSetupService.HashFile(Path.Combine(local,"keybinds.ini"))==setupKeybinds,ref cases);
            // Inherited gamepad conflict is detected in the no-op and preserved by an unrelated edit.
            var conflictEdits=new IniDocument(File.ReadAllBytes(config)); conflictEdits.Set("KeyMap","Map","J",false); conflictEdits.Set("GamepadMap","Map","R2",false); File.WriteAllBytes(config,conflictEdits.ToBytes());
            var conflictSnapshot=ProfileService.Load(root,local); var conflictBefore=File.ReadAllBytes(config);
            // Applying an unchanged deep copy must succeed without creating a backup directory and
            // leave config bytes exactly as they were.
            var noop=ProfileService.ApplyCore(conflictSnapshot,conflictSnapshot.Settings.DeepCopy(),()=>false); Require(state+" inherited binding conflicts stay byte-identical on no-op", noop.Success && noop.BackupDirectory==null && conflictBefore.SequenceEqual(File.ReadAllBytes(config)), ref cases);
            // The volume alternates between 65 and 66, so the edit is always a real change. The
            // inherited J/R2 map binding must survive that save.
            var unrelated=ProfileService.ApplyCore(conflictSnapshot, conflictSnapshot.Settings with { Volume=conflictSnapshot.Settings.Volume==65?66:65 },()=>false); Require(state+" unrelated edit preserves inherited map conflicts", unrelated.Success && unrelated.Snapshot.Settings.HotkeyBindings["Map"]==new HotkeyBinding("J","R2"), ref cases);
            localForm.Close();
        }
        // Map defaults yield to bindings already taken and to explicit Map entries.
        foreach(var item in new[]{
            new{ state="missing-default-taken",keyFoundation="",padFoundation="",keyboard="m",controller="L3+Back",expectedKeyboard="None",expectedController="None"},
            new{ state="missing-modified-key",keyFoundation="",padFoundation="",keyboard="Ctrl+M",controller="L3",expectedKeyboard="M",expectedController="Back+L3"},
            new{ state="explicit-map-wins",keyFoundation="Map=M\n",padFoundation="Map=Back+L3\n",keyboard="M",controller="Back+L3",expectedKeyboard="M",expectedController="Back+L3"},
            // Existing explicit Unbound controls intentionally win over a new/modified Map default.
            new{ state="explicit-none-wins",keyFoundation="Map=None\n",padFoundation="Map=None\n",keyboard="Ctrl+M",controller="L3",expectedKeyboard="None",expectedController="None"}
        }) {
            var local=Path.Combine(root,"local","runs","map-fallback-"+item.state+"-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(local); Directory.CreateDirectory(Path.Combine(local,"saves"));
            // config.ini is not copied here because each case writes its own below.
            foreach(var name in new[]{"keybinds.ini","foundation.ini","source-profile.json","SecretOfTheStarsSNESRecomp.exe"}) if(File.Exists(Path.Combine(profile,name))) File.Copy(Path.Combine(profile,name),Path.Combine(local,name));
            var config=Path.Combine(local,"config.ini"); File.WriteAllText(config,"[Graphics]\nRenderer=software\n[KeyMap]\nMovementBoost="+item.keyboard+"\n"+item.keyFoundation+"Unknown = Ctrl+Q ; keep\n[GamepadMap]\nJournal="+item.controller+"\n"+item.padFoundation+"Unknown = Back+Guide ; keep\n");
            // Loading must not write, so this whole-folder snapshot taken after loading still
            // guards the later display and no-op steps.
            var snapshot=ProfileService.Load(root,local);var localBefore=FileSnapshot(local);
            Require(item.state+" map defaults reflect exact existing bindings", snapshot.Settings.HotkeyBindings["Map"]==new HotkeyBinding(item.expectedKeyboard,item.expectedController) && snapshot.Settings.HotkeyBindings["MovementBoost"].Keyboard==item.keyboard && snapshot.Settings.HotkeyBindings["Journal"].Controller==item.controller,ref cases);
            using var localForm=new MainForm(root,local){StartPosition=FormStartPosition.Manual,Location=new Point(-30000,-30000),ShowInTaskbar=false}; localForm.Show();
            localForm.ShowPage("hotkeys");
            Require(item.state+" actual hotkey controls show the effective map binding", Find<ComboBox>(localForm,"Current-area map keyboard").Text==item.expectedKeyboard && Find<ComboBox>(localForm,"Current-area map controller").Text==item.expectedController && FilesEqual(localBefore),ref cases);
            var noop=ProfileService.ApplyCore(snapshot,snapshot.Settings.DeepCopy(),()=>false); Require(item.state+" loading and no-op never write implicit map defaults", noop.Success && noop.BackupDirectory==null && FilesEqual(localBefore),ref cases);
            // The XP multiplier alternates between 150 and 160 to force a real save. The config
            // hash must stay the same, so no implicit Map default gets written.
            var configHash=PublicSetupService.HashFile(config); var edited=ProfileService.ApplyCore(snapshot,snapshot.Settings with { XpMultiplierPercent=snapshot.Settings.XpMultiplierPercent==150?160:150 },()=>false); Require(item.state+" unrelated enhancement edit preserves absent or explicit map config bytes", edited.Success && PublicSetupService.HashFile(config)==configHash && edited.Snapshot.Settings.HotkeyBindings["Map"]==new HotkeyBinding(item.expectedKeyboard,item.expectedController),ref cases);
            localForm.Close();
        }
        // Exact capability/source gates: an older genuine binary refuses without manufacturing any byte.
        var older=PublicSetupService.AdoptBuild(root,olderReceipt,sourceProfile.RomPath); var olderSnapshot=ProfileService.Load(root,older); var oldBefore=FileSnapshot(older);
        Require("Genuine preceding binary is ready but lacks map capability", olderSnapshot.Readiness.Ready && !ProfileService.SupportsNavigationMap(olderSnapshot), ref cases);
        // Flipping the map setting on a build without map support must fail, and the hash
        // comparison shows the refusal wrote no byte.
        var old=ProfileService.ApplyCore(olderSnapshot,olderSnapshot.Settings with{NavigationMap=!olderSnapshot.Settings.NavigationMap},()=>false);
        Require("Older map setting refuses without writes", !old.Success && FilesEqual(oldBefore), ref cases);
        old=ProfileService.ApplyCore(olderSnapshot,olderSnapshot.Settings with{NavigationMapObjective=!olderSnapshot.Settings.NavigationMapObjective},()=>false);
        Require("Older objective setting refuses without writes", !old.Success && FilesEqual(oldBefore), ref cases);
        // Hotkeys cannot be saved or modified in an older, capability-negative profile.
        var olderBindings=olderSnapshot.Settings.DeepCopy(); olderBindings.HotkeyBindings["Map"]=new HotkeyBinding("Ctrl+M","Back+Guide");
        old=ProfileService.ApplyCore(olderSnapshot,olderBindings,()=>false); Require("Older map bindings refuse without writes", !old.Success && FilesEqual(oldBefore), ref cases);
        // A separate off-screen form over the older profile checks that the GUI disables the same
        // options the service refuses.
        using var oldForm=new MainForm(root, older){StartPosition=FormStartPosition.Manual,Location=new Point(-30000,-30000),ShowInTaskbar=false}; oldForm.Show();
        oldForm.ShowPage("enhancements"); Require("Older GUI map checkbox is disabled", !Find<CheckBox>(oldForm,"Current-area map").Enabled, ref cases);
        Require("Older GUI objective checkbox is disabled", !Find<CheckBox>(oldForm,"Show current objective on map").Enabled, ref cases);
        oldForm.ShowPage("hotkeys"); Require("Older GUI map bindings are disabled", !Find<ComboBox>(oldForm,"Current-area map keyboard").Enabled && !Find<ComboBox>(oldForm,"Current-area map controller").Enabled, ref cases);
        oldForm.Close();
        // Captures at both target sizes; the visible scroll panel must not clip horizontally.
        var captures=Path.Combine(Path.GetDirectoryName(report)!,"map-captures"); Directory.CreateDirectory(captures);
        // Each page is laid out and drawn at both client sizes, giving four captures named like
        // hotkeys-950.png.
        foreach(var size in new[]{new Size(1120,760), new Size(950,650)}) { form.ClientSize=size;
            foreach(var page in new[]{"enhancements","hotkeys"}) { form.ShowPage(page); form.PerformLayout(); form.Refresh();
                // Single throws unless exactly one visible auto-scrolling panel exists, so the
                // page must have one scroll container.
                var scroll=Controls(form).OfType<Panel>().Single(c=>c.Visible && c.AutoScroll);
                Require(page+" at "+size.Width+" has reachable map controls without horizontal clipping", !scroll.HorizontalScroll.Visible, ref cases);
                // The bitmap covers the whole form, including its frame, because it uses the
                // form's outer width and height.
                using var bmp=new Bitmap(form.Width,form.Height); form.DrawToBitmap(bmp, new Rectangle(Point.Empty,bmp.Size)); bmp.Save(Path.Combine(captures,page+"-"+size.Width+".png"));
            }
        }
        // Compares against the save hashes taken at the start.
        Require("All copied checkpoint bytes remain unchanged", FilesEqual(files), ref cases);
        // The report is only reached when every Require passed, so ok is written as a constant
        // true.
        File.WriteAllText(report, JsonSerializer.Serialize(new{ ok=true, checkCount=cases.Count, cases, visualCaptureDirectory=captures, olderReceiptHash=PublicSetupService.HashFile(olderReceipt), nativeVisualOrAudioClaimed=false, limits="Actual disposable GUI/settings and source launch-environment checks; no native rendering, audio, physical-pad or campaign qualification."}, new JsonSerializerOptions{WriteIndented=true}));
    }
    /// <summary>
    /// Depth-first pre-order walk: each control is yielded before its descendants, covering nested
    /// panels and pages.
    /// </summary>
    internal static IEnumerable<Control> Controls(Control parent) { foreach(Control c in parent.Controls){yield return c;foreach(var child in Controls(c))yield return child;} }
    /// <summary>
    /// Matches by accessible name or visible text across the whole control tree. Single throws when
    /// no control or more than one control matches.
    /// </summary>
    internal static T Find<T>(Form f, string name) where T:Control => Controls(f).OfType<T>().Single(c=>c.AccessibleName==name || c.Text==name);
    /// <summary>
    /// Invokes a non-public parameterless MainForm instance method. If the name doesn't exist,
    /// GetMethod returns null and Invoke throws NullReferenceException.
    /// </summary>
    internal static void Call(Form f, string name) => typeof(MainForm).GetMethod(name, System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.Invoke(f,null);
    /// <summary>
    /// Sets a private bool field of MainForm by name, used to fake busy states without starting
    /// real work.
    /// </summary>
    internal static void SetPrivate(Form f, string name, bool value) => typeof(MainForm).GetField(name, System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.SetValue(f,value);
    /// <summary>
    /// Reads the form's private pending settings, which stay distinct from what is on disk until
    /// Apply.
    /// </summary>
    internal static GameSettings Edited(Form f) => (GameSettings)typeof(MainForm).GetField("edited", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(f)!;
    internal static string Json(GameSettings s) => System.Text.Json.JsonSerializer.Serialize(s);
    /// <summary>
    /// Keys are full paths and values are file hashes, taken over every file in every subfolder.
    /// </summary>
    internal static Dictionary<string,string> FileSnapshot(string dir) => Directory.EnumerateFiles(dir,"*",SearchOption.AllDirectories).ToDictionary(p=>p,PublicSetupService.HashFile);
    /// <summary>
    /// Only files present in the snapshot are checked, each for existence and an unchanged hash; a
    /// file created afterwards does not affect the result.
    /// </summary>
    internal static bool FilesEqual(Dictionary<string,string> files) => files.All(p=>File.Exists(p.Key)&&PublicSetupService.HashFile(p.Key)==p.Value);
    /// <summary>
    /// The check name doubles as the exception message, so a failing run reports exactly which
    /// check broke.
    /// </summary>
    static void Require(string name, bool ok, ref List<string> cases){ if(!ok)throw new InvalidOperationException(name); cases.Add(name); }
}
