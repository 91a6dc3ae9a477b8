namespace ModPackInstaller
{
    public static partial class VersionInfo
    {
        /// <summary>
        /// A const is compiled into every assembly that reads it.
        /// </summary>
        public const string Codename = "SYRAVIA";
    }
}
