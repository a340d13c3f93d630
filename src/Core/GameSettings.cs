/*
 * Holds the companion's display, audio, controller, enhancement, gameplay-rate and key-binding
 * options, each with a default, including hotkey and gameplay-key tables filled from
 * HotkeyCatalog; DeepCopy gives a copy whose tables can be edited apart from the original's.
 */
namespace SecretOfTheStars.Companion.Core;

public sealed record GameSettings
{
    public bool Fullscreen { get; set; }
    public int WindowScale { get; set; } = 4;
    public string WindowSize { get; set; } = "Auto";
    public string DisplayAspect { get; set; } = "4:3";
    public bool VSync { get; set; } = true;
    public string Renderer { get; set; } = "direct3d11";
    public bool NoSpriteLimits { get; set; }
    public bool EnableAudio { get; set; } = true;
    public int Volume { get; set; } = 70;
    public bool EnableGamepad { get; set; } = true;
    public bool EnableGamepad2 { get; set; }
    public int Deadzone { get; set; } = 3277;
    public bool BattleInfo { get; set; } = true;
    public bool EnhancedPixels { get; set; } = true;
    public bool FastMenus { get; set; } = true;
    public bool Journal { get; set; } = true;
    public bool JournalPossession { get; set; } = true;
    public bool NavigationMap { get; set; } = true;
    public bool NavigationMapObjective { get; set; } = true;
    public bool HdMenuFrames { get; set; }
    public bool ExperimentalFieldWide { get; set; }
    public bool ExperimentalFieldActors { get; set; }
    public int XpMultiplierPercent { get; set; } = 100;
    public int GoldMultiplierPercent { get; set; } = 100;
    public int RandomEncounterPercent { get; set; } = 100;
    public int MovementSpeedPercent { get; set; } = 200;
    public bool FastForwardToggle { get; set; }
    public bool LegacyControllerGestures { get; set; } = true;
    /// <summary>
    /// A new instance gets its tables from these calls; a `with` copy runs no initializers and
    /// keeps the source's references.
    /// </summary>
    public Dictionary<string, HotkeyBinding> HotkeyBindings { get; set; } = HotkeyCatalog.CreateBindings();
    public Dictionary<string, string> GameplayKeys { get; set; } = HotkeyCatalog.CreateGameplayKeys();
    /// <summary>
    /// Plain `with` would leave both records sharing the two dictionaries. Here each copy gets new
    /// dictionaries with ordinal keys, whatever comparer the source used. The HotkeyBinding values
    /// are carried over as they are.
    /// </summary>
    public GameSettings DeepCopy() => this with { HotkeyBindings = new(HotkeyBindings, StringComparer.Ordinal), GameplayKeys = new(GameplayKeys, StringComparer.Ordinal) };
}
