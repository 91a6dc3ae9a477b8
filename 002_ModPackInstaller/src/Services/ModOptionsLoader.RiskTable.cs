/*
 * Holds fixed data for the options loader: a table that gives named mod options a risk level and a
 * text key, and a shared empty result for settings syncs that change nothing.
 */
using System;
using System.Collections.Generic;

namespace ModPackInstaller.Services;

public static partial class ModOptionsLoader
{
    /// <summary>
    /// Lookups ignore case under ordinal comparison, so "map4" finds the Map4 entry, but keys must
    /// match whole names: "Map" and "Map4" are separate entries. Each tuple pairs a level (High,
    /// Medium or Low) with the option name prefixed by "ModRisk.". Because the initializer uses the
    /// indexer, a repeated key would overwrite the earlier entry rather than throw.
    /// </summary>
    private static readonly Dictionary<string, (ModRiskLevel, string)> HardcodedRiskLevels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Map4"] = (ModRiskLevel.High, "ModRisk.Map4"),
        ["OglRangeDummies"] = (ModRiskLevel.High, "ModRisk.OglRangeDummies"),
        ["10Man25Man"] = (ModRiskLevel.High, "ModRisk.10Man25Man"),
        ["25Man10Man"] = (ModRiskLevel.High, "ModRisk.25Man10Man"),
        ["BCTo25Man"] = (ModRiskLevel.High, "ModRisk.BCTo25Man"),
        ["10ManCampaign"] = (ModRiskLevel.High, "ModRisk.10ManCampaign"),
        ["Mythic"] = (ModRiskLevel.High, "ModRisk.Mythic"),
        ["MythicTBC"] = (ModRiskLevel.High, "ModRisk.MythicTBC"),
        ["HeroicTBC"] = (ModRiskLevel.High, "ModRisk.HeroicTBC"),

        ["Map"] = (ModRiskLevel.Medium, "ModRisk.Map"),
        ["MapExplorationSteady"] = (ModRiskLevel.Medium, "ModRisk.MapExplorationSteady"),
        ["CharSteadyDim-Invis"] = (ModRiskLevel.Medium, "ModRisk.CharSteadyDim-Invis"),
        ["Eye"] = (ModRiskLevel.Medium, "ModRisk.Eye"),
        ["Kara10Man"] = (ModRiskLevel.Medium, "ModRisk.Kara10Man"),
        ["Kara40"] = (ModRiskLevel.Medium, "ModRisk.Kara40"),
        ["KaraNoAmbBonus"] = (ModRiskLevel.Medium, "ModRisk.KaraNoAmbBonus"),
        ["MapInformation"] = (ModRiskLevel.Medium, "ModRisk.MapInformation"),
        ["Nuke"] = (ModRiskLevel.Medium, "ModRisk.Nuke"),
        ["AuctionHouse"] = (ModRiskLevel.Medium, "ModRisk.AuctionHouse"),
        ["AutoLoot"] = (ModRiskLevel.Medium, "ModRisk.AutoLoot"),
        ["Blizzcon2019"] = (ModRiskLevel.Low, "ModRisk.Blizzcon2019"),
        ["CharActiveActiveAlpha"] = (ModRiskLevel.Medium, "ModRisk.CharActiveActiveAlpha"),
        ["CharActiveActiveMax"] = (ModRiskLevel.Low, "ModRisk.CharActiveActiveMax"),
    };

    /// <summary>
    /// Shared result for a sync that found nothing: no files read, no options matched. Being a
    /// record, it compares equal to any other new(false, 0, 0).
    /// </summary>
    private static readonly InstalledSettingsSyncResult UnchangedSyncResult = new(false, 0, 0);
}
