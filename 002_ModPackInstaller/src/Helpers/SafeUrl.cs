/*
 * Opens a link through the shell only after it passes a chain of checks, and turns every rejection
 * or launch failure into a warning box. Open first drops blank input silently, then requires an
 * absolute URI whose scheme is in the allowed list. For steam links it also checks the query
 * before handing the trimmed string to Process.Start. ShowWarning is the single reporting path; a
 * caller-supplied message replaces its default text.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;

namespace ModPackInstaller.Helpers
{
    /// <summary>
    /// Открытие ссылок и внешних приложений только для разрешённых схем (https, tg, mailto, steam).
    /// Исключает запуск произвольных файлов и протоколов (ms-msdt, rundll32 и т.п.).
    /// </summary>
    public static class SafeUrl
    {
        /// <summary>
        /// Matched case-insensitively against the parsed scheme; each entry added here widens what
        /// Open will pass to the shell.
        /// </summary>
        private static readonly string[] ПоддерживаемыеСхемы = { "https", "tg", "mailto", "steam" };

        /// <summary>
        /// Открыть URL в браузере или зарегистрированном приложении (tg, steam, mailto). Только разрешённые схемы; иначе — предупреждение.
        /// </summary>
        public static void Open(string? url, string? errorMessageIfInvalid = null)
        {
            // Null, empty or whitespace input returns with no warning, unlike every later
            // rejection.
            if (string.IsNullOrWhiteSpace(url)) return;
            url = url.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                ShowWarning(errorMessageIfInvalid);
                return;
            }
            var scheme = uri.Scheme;
            var schemeAllowed = false;
            foreach (var s in ПоддерживаемыеСхемы)
            {
                if (string.Equals(s, scheme, StringComparison.OrdinalIgnoreCase))
                {
                    schemeAllowed = true;
                    break;
                }
            }
            if (!schemeAllowed)
            {
                ShowWarning(errorMessageIfInvalid);
                return;
            }
            // Uri.Scheme is normalised to lowercase, so this exact comparison also matches input
            // written as STEAM or Steam.
            if (scheme == "steam")
            {
                // The query is unescaped and stripped of its leading '?', then must begin with
                // "run/" followed by digits; anything else is rejected.
                var query = Uri.UnescapeDataString(uri.Query).TrimStart('?');
                if (!Regex.IsMatch(query, @"^run/\d+\??.*$", RegexOptions.IgnoreCase))
                {
                    ShowWarning(errorMessageIfInvalid);
                    return;
                }
            }
            try
            {
                // UseShellExecute lets the operating system pick the registered handler, such as a
                // browser or mail client. The trimmed string is passed, not the parsed Uri.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Any launch exception, for example when no handler is registered for the scheme,
                // ends in the same warning.
                ShowWarning(errorMessageIfInvalid);
            }
        }

        private static void ShowWarning(string? message)
        {
            MessageBox.Show(message ?? "Ссылка не найдена",
                "Предупреждение",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
