/*
 * Holds the host's settings for the mod. Each property carries a display name, a description and a
 * default through System.ComponentModel attributes, and its initializer repeats that default. Mod
 * loads one Config at start, copies the speed, zoom and modifier values into its own fields, and
 * keeps reading a few of them directly. ConfigurationDefaults returns a Config that spells out the
 * same values a third time, so a default changed in one place should be changed in all three.
 */
using System.ComponentModel;
using RNSReloaded.Interfaces;
using System.Text.Json;

namespace RNSReloaded.HostDT.Config;

public class Config : Configurable<Config>
{
    /// <summary>
    /// Checked on each '!set' chat message. While false, senders whose id is not 0 are refused; the
    /// host, id 0, can always change settings.
    /// </summary>
    [DisplayName("Allow clients to change settings via an in-game message")]
    [Description("Whether clients can use the !set command to change settings.")]
    [DefaultValue(true)]
    public bool AllowClientSettings { get; set; } = true;


    /// <summary>
    /// Copied into the speed factor at start and again at every game over. The game's own speed is
    /// multiplied by it, so 1.5 turns a game speed of 1.0 into 1.5.
    /// </summary>
    [DisplayName("Start speed factor")]
    [Description("Controls starting speed")]
    [DefaultValue(1.0)]
    public double StartSpeed { get; set; } = 1.0;

    /// <summary>
    /// Added to the speed factor at each encounter after the first of a run. A start of 1.0 and a
    /// change of 0.1 give 1.0, 1.1 and 1.2 for encounters one to three.
    /// </summary>
    [DisplayName("Speed change per round")]
    [Description("Controls by how much the speed changes after every encounter.")]
    [DefaultValue(0.0)]
    public double SpeedChange { get; set; } = 0.0;



    /// <summary>
    /// Used like StartSpeed, but on the game's zoom target. A factor of exactly 1 skips the
    /// round-start zoom call, and Chaotic Weather stops the factor from being applied.
    /// </summary>
    [DisplayName("Start zoom factor")]
    [Description("Controls starting zoom")]
    [DefaultValue(1.0)]
    public double StartZoom { get; set; } = 1.0;

    [DisplayName("Zoom change per round")]
    [Description("Controls by how much the zoom changes after every encounter.")]
    [DefaultValue(0.0)]
    public double ZoomChange { get; set; } = 0.0;



    /// <summary>
    /// When true at start, the chaos level becomes 1, and any nonzero chaos level keeps the zoom
    /// factor from being applied.
    /// </summary>
    [DisplayName("'Chaotic Weather' difficulty modifier?")]
    [Description("Whether to randomize a few game parameters each encounter.")]
    [DefaultValue(false)]
    public bool ChaoticWeather { get; set; } = false;

    [DisplayName("Chance for 'Chaotic Weather' variation")]
    [Description("The chance to pick a random alternate 'route' per encounter.")]
    [DefaultValue(0.3)]
    public double ChaoticSelectFrequency { get; set; } = 0.3;

    [DisplayName("Chance for 'Chaotic Weather' strong variation")]
    [Description("The chance to pick the strongest alternate 'route' per encounter.")]
    [DefaultValue(0.05)]
    public double ChaoticSelectStrong { get; set; } = 0.05;



    /// <summary>
    /// SoloTogetherChance is copied into the swap chance only when this is true at start; otherwise
    /// multiplayer patterns are never swapped.
    /// </summary>
    [DisplayName("Chance for 'Role Chaos' difficulty modifier?")]
    [Description("Whether to switch between singleplayer and multiplayer encounters")]
    [DefaultValue(false)]
    public bool SoloTogether { get; set; } = false;

    /// <summary>
    /// Chance per room position that mapped multiplayer patterns are replaced by singleplayer ones.
    /// At 0.15 about 15% of positions swap, and 1 or more swaps every time without a roll.
    /// </summary>
    [DisplayName("Speed change per round")]
    [Description("Controls by how much the speed changes after every encounter.")]
    [DefaultValue(0.15)]
    public double SoloTogetherChance { get; set; } = 0.15;



    [DisplayName("Enable 'Bullet Hell' difficulty modifier?")]
    [Description("A dangerous chance to add extra patterns to each encounter.")]
    [DefaultValue(false)]
    public bool ExtraMechanicsEnable { get; set; } = false;

    /// <summary>
    /// Used only when ExtraMechanicsEnable is true at start. It is multiplied by 250 into a chance
    /// out of 1000 per added mechanic: 1 gives 25%, and 4 or more always adds one.
    /// </summary>
    [DisplayName("Flat 'Bullet Hell' difficulty bonus")]
    [Description("How often to add extra patterns to each encounter.")]
    [DefaultValue(0)]
    public int ExtraMechanics { get; set; } = 0;



    [DisplayName("Enable enemy HP changes")]
    [Description("Changes enemy HP lower or higher")]
    [DefaultValue(false)]
    public bool EnemyHpEnable { get; set; } = false;

    /// <summary>
    /// With EnemyHpEnable true at start, this multiplies each pattern's health as the game sets it:
    /// 1.5 turns 2000 into 3000.
    /// </summary>
    [DisplayName("Enemy HP Modifier")]
    [Description("How much to increase overall enemy health")]
    [DefaultValue(1)]
    public double EnemyHpChange { get; set; } = 1;


    [DisplayName("Enable chaining patterns together")]
    [Description("Allows some repeating patterns to stay for multiple turns.")]
    [DefaultValue(false)]
    public bool ChainingEnable { get; set; } = false;

    /// <summary>
    /// Copied into the chain level when ChainingEnable is true at start.
    /// </summary>
    [DisplayName("Chance to repeat patterns")]
    [Description("Increases chance per repeated pattern of a repeat again")]
    [DefaultValue(0)]
    public int ChainingAmount { get; set; } = 0;



    [DisplayName("Remove Extra mechanics until each encounter is new")]
    [Description("The script finds locations where mechs are removed and puts them upon room reset.")]
    [DefaultValue(false)]
    public bool RecycleMechanicsEnable { get; set; } = false;

    [DisplayName("How much to reduce mechanics in a fight")]
    [Description("How much to reduce mechanics until new mechanics are added")]
    [DefaultValue(0)]
    public int RecycleMechanicsAmount { get; set; } = 0;



    [DisplayName("Betray your team in battle")]
    [Description("Makes all nonessential mechanics self-harming")]
    [DefaultValue(false)]
    public bool BackstabEnable { get; set; } = false;

    [DisplayName("How much to poison your partner")]
    [Description("How much to make nonessential mechanics self-harming")]
    [DefaultValue(0)]
    public int BetrayalPoisoning { get; set; } = 0;



    [DisplayName("Percent of the run to remove knockback patterns from")]
    [Description("The first ~30% of the run should be able to remove knockback.")]
    [DefaultValue(0)]
    public double RemoveKnockbackPercent { get; set; } = 0;

    [DisplayName("Percent of the run to remove mechanic removal from")]
    [Description("The last ~25% of the run should be able to remove mechanics from encounters.")]
    [DefaultValue(0)]
    public double InverseRemoveFinalPercent { get; set; } = 0;



    /// <summary>
    /// Read on every debug log call. False prints nothing; true sends plain messages to the console
    /// and coloured ones to the loader's logger.
    /// </summary>
    [DisplayName("Debug mode")]
    [Description("Prints even more useless information to the screen")]
    [DefaultValue(false)]
    public bool DebugMode { get; set; } = false;

}



/// <summary>
/// Allows you to overwrite the default configuration data that is created when
/// end-user config file is not available (e.g. first boot, deletion, corruption)
/// </summary>
public class ConfigurationDefaults : IOverrideDefaultConfiguration
{
    /// <summary>
    /// Returns the default implementation of default configuration data model
    /// with adjusted defaults settings (where applicable).
    /// </summary>
    public object DefaultConfiguration => new Config
    {
        AllowClientSettings = true,

        StartSpeed = 1.0,
        SpeedChange = 0.0,

        StartZoom = 1.0,
        ZoomChange = 0.0,

        ChaoticWeather = false,
        ChaoticSelectFrequency = 0.3,
        ChaoticSelectStrong = 0.05,

        SoloTogether = false,
        SoloTogetherChance = 0.15,

        ExtraMechanicsEnable = false,
        ExtraMechanics = 0,

        EnemyHpEnable = false,
        EnemyHpChange = 1,

        ChainingEnable = false,
        ChainingAmount = 0,

        RecycleMechanicsEnable = false,
        RecycleMechanicsAmount = 0,

        BackstabEnable = false,
        BetrayalPoisoning = 0,

        RemoveKnockbackPercent = 0,
        InverseRemoveFinalPercent = 0,

        DebugMode = false
    };
}
