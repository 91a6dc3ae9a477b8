namespace ModPackInstaller.Packaging;

/// <summary>Labels of the option diff list: on/off values and the prefix shown before a match line.</summary>
internal static class LabelsHostService
{
    internal const string ModOptionsHistoryField59 = "Enabled";
    internal const string BannerHostService = "Disabled";
    internal const string ModOptionsHistoryToggleOn = "Enabled";
    internal const string ModOptionsHistoryLoaderServicePath = "Disabled";
    internal const string ModOptionsTypeLoader14 = "Patch: ";
}
