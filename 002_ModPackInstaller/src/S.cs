using System.Collections.Generic;

namespace ModPackInstaller
{
    /// <summary>
    /// Texts of the wizard pages, by short key.
    /// </summary>
    public static partial class S
    {
        public const string step_eula = "Пользовательское соглашение";
        public const string eula_head = "Прочитайте и примите условия, чтобы продолжить";
        public const string wz_next = "Далее →";
        public const string eula_need = "Чтобы продолжить установку, примите условия соглашения.";
        public const string msg_permission_title = "Требуется согласие";
        public const string lic_file = "eula.txt";

        private static readonly Dictionary<string, string> Texts = new()
        {
            ["eula_load_fail"] = "Не удалось загрузить текст соглашения: файл не найден в папке Assets.",
        };

        /// <summary>Text for a key; an unknown key is returned as it is.</summary>
        public static string t(string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }
}
