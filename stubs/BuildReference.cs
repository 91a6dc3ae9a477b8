// Stand-in for the obfuscator's runtime class BuildReference, which holds the installer's hidden
// path and message strings. It decodes nothing: every part is 0 and every string is empty.
namespace ModPackInstaller;

internal static class BuildReference
{
    public const int ClientModOptionsDeclPart0 = 0, ClientModOptionsDeclPart1 = 0, ClientModOptionsDeclPart2 = 0;
    public const int ClientModsDirPart0 = 0, ClientModsDirPart1 = 0;
    public const int ClientModsIniEmptyDeclPart0 = 0, ClientModsIniEmptyDeclPart1 = 0, ClientModsIniEmptyDeclPart2 = 0;
    public const int ClientPackageVendorUnknownDeclPart0 = 0, ClientPackageVendorUnknownDeclPart1 = 0, ClientPackageVendorUnknownDeclPart2 = 0,
        ClientPackageVendorUnknownDeclPart3 = 0, ClientPackageVendorUnknownDeclPart4 = 0, ClientPackageVendorUnknownDeclPart5 = 0;
    public const int ClientPackagesDirDeclPart0 = 0;
    public const int ClientPayloadRootDeclPart0 = 0, ClientPayloadRootDeclPart1 = 0, ClientPayloadRootDeclPart2 = 0, ClientPayloadRootDeclPart3 = 0;
    public const int ClientVendorNotInstalledDeclPart0 = 0, ClientVendorNotInstalledDeclPart1 = 0, ClientVendorNotInstalledDeclPart2 = 0;
    public const int PackageMetadataDeclPart0 = 0, PackageMetadataDeclPart1 = 0, PackageMetadataDeclPart2 = 0;

    public static string GetString(params int[] parts) => string.Empty;
}
