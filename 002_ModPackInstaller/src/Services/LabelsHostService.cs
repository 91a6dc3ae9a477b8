namespace ModPackInstaller.Packaging;

/// <summary>Labels of the option diff list: on/off values and the prefix shown before a match line.</summary>
internal static class LabelsHostService
{
    internal const string EnabledLabel = "Enabled";
    internal const string DisabledLabel = "Disabled";
    internal const string MatchLinePrefix = "Patch: ";
}
