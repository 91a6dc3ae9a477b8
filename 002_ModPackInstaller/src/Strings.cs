namespace ModPackInstaller
{
    /// <summary>
    /// Status and message texts of the update check and update download.
    /// </summary>
    public static partial class Strings
    {
        public const string StatusUpdateChecking = "Проверка обновлений…";
        public const string UpdateCheckingDetails = "Запрашивается манифест обновлений.";
        public const string StatusUpdateDownload = "Загрузка обновления";
        /// <summary>
        /// The trailing space keeps appended text apart.
        /// </summary>
        public const string StatusUpdateLaunching = "Запуск ";
        public const string StatusUpdateCancelled = "Загрузка обновления отменена.";
        /// <summary>
        /// Ends with ": " so the error text can follow directly.
        /// </summary>
        public const string StatusUpdateDownloadFailed = "Ошибка загрузки обновления: ";
        public const string UpdateFailedBody = "Не удалось загрузить или проверить обновление.\n";
        public const string UpdateNeededTitle = "Обновление";
    }
}
