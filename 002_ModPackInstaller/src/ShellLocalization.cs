using System.Collections.Generic;

namespace ModPackInstaller
{
    /// <summary>
    /// Texts of the window shell by key. Readable keys have plain text here; hashed keys
    /// ("text.…") come from the hidden string table.
    /// </summary>
    public static partial class ShellLocalization
    {
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["finish.launchGame.prompt"] = "Запустить игру после закрытия установщика",
            ["finish.client.empty"] = "Папка игры не выбрана (версия ",
        };

        /// <summary>Never throws: a key without plain text goes to the hidden string table.</summary>
        public static string T(string key) =>
            key != null && Texts.TryGetValue(key, out var text) ? text : HashedText.Get(key ?? "");
    }
}
