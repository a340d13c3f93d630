/*
 * Defines the hotkey actions, their default keyboard and controller bindings and the per-player
 * gameplay keys, and validates edited settings against them. Each binding value is a
 * comma-separated list of slots, where a slot holds one key or a chord joined with '+'. GetSlot
 * and SetSlot read and write these positions, and NormalizeBindingToken reorders chords so that
 * equivalent combinations compare equal. Validate checks that every value is present, checks the
 * syntax of changed values, and then runs ValidateConflicts once for keyboard and once for
 * controller. When an original settings object is given, a clash is reported only if at least one
 * side of it changed.
 */
using System.Text.RegularExpressions;

namespace SecretOfTheStars.Companion.Core;
/// <summary>
/// Keyboard and Controller hold comma-separated slot lists. A Slots value above 1 gives each
/// position its own label and owner during conflict checks.
/// </summary>
public sealed record HotkeyAction(string Id, string Label, string Keyboard, string Controller, int Slots = 1);
public static class HotkeyCatalog
{
    /// <summary>
    /// Positions in this array line up with the Controls actions' controller slots and with the
    /// default key table in CreateGameplayKeys, so all three must keep the same order.
    /// </summary>
    public static readonly string[] GameplayOrder = {"up","down","left","right","select","start","a","b","x","y","l","r"};
    /// <summary>
    /// The list holds the named keys, then letters A–Z, digits 0–9 and F1–F24. ValidateKeyboard
    /// rejects names that contain '+', such as "Alt+Return", when they appear as bare key names.
    /// </summary>
    public static readonly string[] KeyboardChoices = new List<string> { "None","Tab","Left Shift","Right Shift","Left Ctrl","Right Ctrl","Left Alt","Right Alt","Space","Return","Escape","Backspace","Up","Down","Left","Right","Home","End","PageUp","PageDown","Insert","Delete","Keypad +","Keypad -","Alt+Return","Ctrl+R","Shift+P" }.Concat(Enumerable.Range(0,26).Select(i => ((char)('A'+i)).ToString())).Concat(Enumerable.Range(0,10).Select(i => i.ToString())).Concat(Enumerable.Range(1,24).Select(i => "F"+i)).ToArray();
    public static readonly string[] ControllerChoices = {"None","A","B","X","Y","Back","Guide","Start","L3","R3","L1","R1","L2","R2","DpadUp","DpadDown","DpadLeft","DpadRight"};
    /// <summary>
    /// Pads the given bindings with "None" up to 20 slots. Passing more than 20 arguments makes
    /// Enumerable.Repeat throw on the negative count.
    /// </summary>
    private static string Slots(params string[] bound) => string.Join(',', bound.Concat(Enumerable.Repeat("None", 20 - bound.Length)));
    /// <summary>
    /// In the Load and Save defaults, slots 1–6 and 9–10 are bound and the rest are "None". The 12
    /// controller slots of Controls and ControlsP2 follow GameplayOrder, so up maps to DpadUp and r
    /// maps to R1. Map's default "Back+L3" is a chord.
    /// </summary>
    public static readonly HotkeyAction[] Actions = new[]{
        new HotkeyAction("Turbo","Fast-forward","Tab","R2"), new HotkeyAction("MovementBoost","Movement boost","Left Shift","L2"), new HotkeyAction("Fullscreen","Fullscreen","Alt+Return,F11,F12","None"),
        new HotkeyAction("BattleInfo","Battle information","H","R3"), new HotkeyAction("Journal","Quest journal","J","L3"), new HotkeyAction("Map","Current-area map","M","Back+L3"), new HotkeyAction("Reset","Restart game","Ctrl+R","None"), new HotkeyAction("Pause","Pause","Shift+P","None"), new HotkeyAction("PauseDimmed","Pause and dim screen","P","None"), new HotkeyAction("SaveStateMenu","Checkpoint menu","F7","None"), new HotkeyAction("Rewind","Rewind menu","F8","None"), new HotkeyAction("Screenshot","Screenshot (OpenGL)","None","None"), new HotkeyAction("WindowBigger","Larger window","None","None"), new HotkeyAction("WindowSmaller","Smaller window","None","None"), new HotkeyAction("VolumeUp","Volume up","Keypad +","None"), new HotkeyAction("VolumeDown","Volume down","Keypad -","None"), new HotkeyAction("DisplayPerf","Performance display","F","None"), new HotkeyAction("ToggleRenderer","Switch renderer","R","None"),
        new HotkeyAction("ToggleWidescreen","Runtime widescreen switch","Alt+W","None"),
        new HotkeyAction("Load","Load checkpoint",Slots("F1","F2","F3","F4","F5","F6","None","None","F9","F10"),Slots(),20), new HotkeyAction("Save","Save checkpoint",Slots("Shift+F1","Shift+F2","Shift+F3","Shift+F4","Shift+F5","Shift+F6","None","None","Shift+F9","Shift+F10"),Slots(),20), new HotkeyAction("Controls","Player 1","","DpadUp,DpadDown,DpadLeft,DpadRight,Back,Start,B,A,Y,X,L1,R1",12), new HotkeyAction("ControlsP2","Player 2","","DpadUp,DpadDown,DpadLeft,DpadRight,Back,Start,B,A,Y,X,L1,R1",12)};
    /// <summary>
    /// Each call builds a new default table keyed by action Id with case-sensitive ordinal keys.
    /// </summary>
    public static Dictionary<string, HotkeyBinding> CreateBindings() => Actions.ToDictionary(a => a.Id, a => new HotkeyBinding(a.Keyboard, a.Controller), StringComparer.Ordinal);
    /// <summary>
    /// Produces 24 keys, from "player1:up" to "player2:r". Both players get the same default at
    /// each position; for example, player1:a and player2:a are both "X".
    /// </summary>
    public static Dictionary<string, string> CreateGameplayKeys() => Enumerable.Range(1, 2).SelectMany(player => GameplayOrder.Select((key, i) => (player:$"player{player}:{key}", value:new[]{"Up","Down","Left","Right","Right Shift","Return","X","Z","S","A","C","V"}[i]))).ToDictionary(p => p.player, p => p.value, StringComparer.Ordinal);
    /// <summary>
    /// Blank or out-of-range slots read as "None", so GetSlot("F1,,F3", 1) and GetSlot("F1", 5)
    /// both return "None". Slots that are present come back trimmed.
    /// </summary>
    public static string GetSlot(string value,int slot)=>value.Split(',')is{Length:var n} s&&slot<n&&!string.IsNullOrWhiteSpace(s[slot])?s[slot].Trim():"None";
    /// <summary>
    /// Pads the list with "None" up to count before writing, so SetSlot("F1", 2, 3, " F3 ") gives
    /// "F1,None,F3". Other slots keep their text untrimmed.
    /// </summary>
    public static string SetSlot(string value,int slot,int count,string binding){var l=value.Split(',').ToList();while(l.Count<count)l.Add("None");l[slot]=binding.Trim();return string.Join(',',l);}
    /// <summary>
    /// Null, blank, "None" and "(unbound)" count as empty slots in any letter case.
    /// </summary>
    public static bool IsUnbound(string? token)=>string.IsNullOrWhiteSpace(token)||token.Equals("None",StringComparison.OrdinalIgnoreCase)||token.Equals("(unbound)",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The result keeps the input's letter case, so callers compare it with OrdinalIgnoreCase.
    /// </summary>
    public static string NormalizeBindingToken(string token,bool controller)
    {
        token=token.Trim();
        // For controllers, each part is trimmed, Lb becomes L1, Rb becomes R1, and the parts are
        // sorted, so "L3 + Back" becomes "Back+L3".
        if(controller)return string.Join('+',token.Split('+').Select(p=>p.Trim().Equals("Lb",StringComparison.OrdinalIgnoreCase)?"L1":p.Trim().Equals("Rb",StringComparison.OrdinalIgnoreCase)?"R1":p.Trim()).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase));
        // For keyboards, only the leading run of Ctrl/Alt/Shift modifiers is sorted and the key is
        // appended unchanged, so "Shift+Ctrl+F1" becomes "Ctrl+Shift+F1". Spaces around '+' stop
        // the prefix from matching.
        var prefix=Regex.Match(token,@"^(?:(?:Ctrl|Alt|Shift)\+)+",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant).Value;
        return string.Join('+',prefix.Split('+',StringSplitOptions.RemoveEmptyEntries).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).Append(token[prefix.Length..]));
    }
    /// <summary>
    /// Reports whether the normalized candidate equals any bound slot of the other actions, leaving
    /// out Map and ControlsP2. In keyboard mode, player1's gameplay keys are checked instead of
    /// Controls. In controller mode, the Controls buttons are included.
    /// </summary>
    public static bool MapDefaultTaken(GameSettings settings,string candidate,bool controller)=>NormalizeBindingToken(candidate,controller) is var target && (Actions.Where(a=>a.Id is not("Map" or "ControlsP2")&&(controller||a.Id!="Controls")).Select(a=>controller?settings.HotkeyBindings[a.Id].Controller:settings.HotkeyBindings[a.Id].Keyboard).Concat(controller?Enumerable.Empty<string>():GameplayOrder.Select(button=>settings.GameplayKeys["player1:"+button]))).SelectMany(value=>value.Split(',')).Any(token=>!IsUnbound(token)&&NormalizeBindingToken(token,controller).Equals(target,StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Throws ArgumentException at the first problem. With a null original, every value is
    /// syntax-checked; otherwise only the values that differ from the original are checked.
    /// </summary>
    public static void Validate(GameSettings settings, GameSettings? original = null)
    {
        foreach (var a in Actions)
        {
            if (!settings.HotkeyBindings.TryGetValue(a.Id, out var binding)) throw new ArgumentException($"Missing binding: {a.Label}");
            HotkeyBinding? previous = null;
            // previous stays null when original is null or lacks this Id, which makes the
            // comparisons below count the value as changed.
            original?.HotkeyBindings.TryGetValue(a.Id, out previous);
            // Controls actions carry no keyboard value and are skipped. Other actions' keyboard
            // values may contain chords and several slots.
            if (!a.Id.StartsWith("Controls", StringComparison.Ordinal) && (original is null || previous?.Keyboard != binding.Keyboard)) ValidateKeyboard(binding.Keyboard, true);
            if (original is null || previous?.Controller != binding.Controller) ValidateController(binding.Controller);
        }
        // Gameplay keys are validated with chords turned off, so a modifier chord or a second slot
        // is rejected.
        foreach (var key in CreateGameplayKeys().Keys) { if (!settings.GameplayKeys.TryGetValue(key, out var v)) throw new ArgumentException($"Missing gameplay binding: {key}"); if (original is null || original.GameplayKeys.GetValueOrDefault(key) != v) ValidateKeyboard(v, false); }
        ValidateConflicts(settings, original, false);
        ValidateConflicts(settings, original, true);
    }
    /// <summary>
    /// Records each bound token under its normalized form and throws when a different owner reuses
    /// it. A clash between two unchanged values is allowed, so conflicts that already exist do not
    /// block unrelated edits.
    /// </summary>
    private static void ValidateConflicts(GameSettings settings, GameSettings? original, bool controller)
    {
        var used = new Dictionary<string,(string Label,string Id,bool Changed)>(StringComparer.OrdinalIgnoreCase);
        // ControlsP2 never takes part here. Controls takes part only in the controller pass; in
        // the keyboard pass, the player1 gameplay keys below stand in for it.
        foreach (var action in Actions.Where(a => a.Id != "ControlsP2" && (controller || a.Id != "Controls")))
        {
            var binding = settings.HotkeyBindings[action.Id];
            var value = controller ? binding.Controller : binding.Keyboard;
            var previousBinding = original?.HotkeyBindings.GetValueOrDefault(action.Id);
            var previousValue = controller ? previousBinding?.Controller : previousBinding?.Keyboard;
            var tokens = value.Split(',');
            for (int slot = 0; slot < tokens.Length; slot++)
            {
                if (IsUnbound(tokens[slot])) continue;
                // If the original is missing, GetSlot("", slot) returns "None", so every bound
                // slot counts as changed.
                var changed = original is null || tokens[slot].Trim() != GetSlot(previousValue ?? "", slot);
                // Slot 6 of Controls is labelled "game A", and Load slot index 2 is labelled "Load
                // checkpoint slot 3".
                var label = action.Id == "Controls" && slot < GameplayOrder.Length ? $"game {GameplayOrder[slot].ToUpperInvariant()}" : action.Slots <= 1 ? action.Label : $"{action.Label} slot {slot + 1}";
                // Single-slot actions use one Id across all their comma slots, so a key repeated
                // within Fullscreen's list is not reported. Each Load, Save or Controls slot is a
                // separate owner.
                var id = action.Id + (action.Slots > 1 || action.Id == "Controls" ? ":" + slot : "");
                var normalized = NormalizeBindingToken(tokens[slot],controller);
                if (used.TryGetValue(normalized, out var existing) && existing.Id != id && (changed || existing.Changed)) throw new ArgumentException($"{tokens[slot].Trim()} is assigned to both {existing.Label} and {label}. Clear one binding or choose a different {(controller ? "controller button" : "key")}.");
                used[normalized] = (label, id, changed);
            }
        }
        // The controller pass ends here because gameplay keys are keyboard-only.
        if (controller) return;
        foreach (var key in GameplayOrder)
        {
            var id = "player1:" + key;
            var normalized = NormalizeBindingToken(settings.GameplayKeys[id],false);
            if (IsUnbound(normalized)) continue;
            var changed = original is null || normalized != original.GameplayKeys.GetValueOrDefault(id)?.Trim();
            var label = "game " + key.ToUpperInvariant();
            // Each gameplay Id is unique, so any earlier owner of the same key clashes. Player 2's
            // keys are not compared.
            if (used.TryGetValue(normalized, out var existing) && (changed || existing.Changed)) throw new ArgumentException($"{normalized} is assigned to both {existing.Label} and {label}. Clear one binding or choose a different key.");
            used[normalized] = (label, id, changed);
        }
    }
    public static void ValidateKeyboard(string value, bool chords)
    {
        // Values longer than 2048 characters, or containing CR, LF, NUL, ';', '#' or '=', are
        // rejected before any token is examined.
        if (value.Length > 2048 || value.IndexOfAny(['\r', '\n', '\0', ';', '#', '='])>=0) throw new ArgumentException("Invalid keyboard binding.");
        var keypad = new[]{"Keypad +","Keypad -","Keypad *","Keypad /","Keypad .","Keypad =","Keypad Enter","Keypad 0","Keypad 1","Keypad 2","Keypad 3","Keypad 4","Keypad 5","Keypad 6","Keypad 7","Keypad 8","Keypad 9"};
        var special = new[]{"CapsLock","Numlock","ScrollLock","PrintScreen","Pause","Application","Left GUI","Right GUI"};
        // After leading modifiers are stripped, a token passes if it is one non-control character,
        // F1–F24, a listed name without '+', a keypad name or a special key. For example,
        // "Ctrl+Shift+F5" reduces to "F5" and passes, while "Ctrl+" reduces to an empty name and
        // fails.
        foreach(var token in value.Split(',')){if(IsUnbound(token))continue;var name=token.Trim();if(chords)name=Regex.Replace(name,@"^(?:(?:Ctrl|Alt|Shift)\+)+","",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);if(name.Length!=1||char.IsControl(name[0]))if(!Regex.IsMatch(name,"^F(?:[1-9]|1[0-9]|2[0-4])$",RegexOptions.IgnoreCase)&&(!KeyboardChoices.Contains(name,StringComparer.OrdinalIgnoreCase)||name.Contains('+'))&&!keypad.Contains(name,StringComparer.OrdinalIgnoreCase)&&!special.Contains(name,StringComparer.OrdinalIgnoreCase))throw new ArgumentException("Unknown keyboard key: "+token.Trim());}
        // This check runs after the token loop, so an unknown key is reported before the one-key
        // rule.
        if(!chords&&value.Contains(','))throw new ArgumentException("Choose one key for a gameplay button.");
    }
    public static void ValidateController(string value)
    {
        if (value.Length > 2048 || value.IndexOfAny(['\r', '\n', '\0', ';', '#', '=']) >= 0) throw new ArgumentException("Invalid controller binding.");
        // Every '+' part must be a listed button, Lb or Rb, so "Back+L3" passes and "A+" fails on
        // its empty part. "None" is a listed button, so it passes as a part.
        foreach(var token in value.Split(',')){if(IsUnbound(token))continue;foreach(var part in token.Split('+'))if(!ControllerChoices.Contains(part.Trim(),StringComparer.OrdinalIgnoreCase)&&!new[]{"Lb","Rb"}.Contains(part.Trim(),StringComparer.OrdinalIgnoreCase))throw new ArgumentException("Unknown controller button: "+part.Trim());}
    }
}
