using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ModPackInstaller.Helpers;

namespace ModPackInstaller.Pages {
    public partial class EulaPage : Page, IWizardPage {
        private MainWindow _mw;
        public EulaPage(MainWindow? w = null) { InitializeComponent(); _mw = w; }

        public void OnAttached(MainWindow w) {
            _mw = w;
            w.SetStep(3);
            w.SetHeader(S.step_eula, S.eula_head);
            w.SetFooterButtons(true, S.wz_next);
            w.SetFooterText("");
            // Explicit enabled check — EulaPage requires an affirmative
            // (by design: the operator has to actually look at the rules
            // before installing).
            w.BtnNext.IsEnabled = CbAccept.IsChecked == true;
            // The file is read only while no non-blank text is loaded, so returning to this page
            // keeps the current filter and search.
            if (string.IsNullOrWhiteSpace(_docRaw)) LoadLicense(w);
        }

        public void OnNext(MainWindow w) {
            // Defensive — Next is disabled until accepted, but guard anyway.
            if (CbAccept.IsChecked != true) {
                MessageBox.Show(S.eula_need,
                    S.msg_permission_title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            w.NavigateTo(w.GetOrCreateSelectPathPage());
        }

        // CbAccept Checked / Unchecked: Next is only enabled while the
        // rules are accepted.
        private void OnAcceptChanged(object sender, RoutedEventArgs e) {
            // The check box can change before OnAttached supplies the window, and then there is no
            // Next button to update.
            if (_mw == null) return;
            _mw.BtnNext.IsEnabled = CbAccept.IsChecked == true;
        }

        // ── Wisdom Document filter ────────────────────────────────────
        // The three buttons flip _filter; any edit to TbDocSearch also
        // requests a re-render.
        private string _docRaw = "";  // raw document text
        private string _filter = "all"; // "all" | "offer" | "fairplay"
        private string _lastRenderKey = "";

        private void OnFilterClick(object sender, RoutedEventArgs e) {
            // Only buttons carrying a string Tag change the filter; other senders are ignored.
            if (sender is not Button b || b.Tag is not string tag) return;
            _filter = tag;
            // Sync the visible highlight states on the three toggle buttons.
            if (TryFindResource("MBtn") is Style selectedStyle &&
                TryFindResource("MBtnArmed") is Style unselectedStyle) {
                BtnFilterAll.Style     = tag == "all"      ? selectedStyle : unselectedStyle;
                BtnFilterOffer.Style   = tag == "offer"    ? selectedStyle : unselectedStyle;
                BtnFilterFairPlay.Style = tag == "fairplay" ? selectedStyle : unselectedStyle;
            }
            RerenderDoc();
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e) => RerenderDoc();

        private void RerenderDoc() {
            if (string.IsNullOrWhiteSpace(_docRaw)) return;
            // The null check covers a TextChanged that fires before the search box field is
            // assigned, and trimming stops spaces alone from forcing a new render.
            var q = (TbDocSearch?.Text ?? "").Trim();
            var key = _filter + "|" + q;
            // The key joins filter and trimmed query, for example "offer|cheat", so a repeated
            // event with the same state skips the rebuild unless there is no document yet.
            if (key == _lastRenderKey && LicenseRtb.Document != null) return;
            _lastRenderKey = key;

            // Split at the FIRST paragraph boundary: "all" keeps the whole text, the other
            // filters keep the intro paragraph plus the later paragraphs that start with their
            // marker.
            string filteredDoc = _docRaw;
            // The text is only split when a blank line exists past index 0. With no boundary, or
            // one at the very start, the whole text is kept.
            int headEnd = _docRaw.IndexOf("\n\n", StringComparison.Ordinal);
            if (headEnd > 0) {
                var head = _docRaw.Substring(0, headEnd).TrimEnd();
                if (!string.Equals(_filter, "all", StringComparison.OrdinalIgnoreCase)) {
                    var want = (_filter == "offer" ? "OFFER: " : "FAIRPLAY: ");
                    filteredDoc = head + "\n\n" + string.Join("\n\n", _docRaw.Substring(headEnd)
                        .Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
                        .Where(p => p.TrimStart().StartsWith(want, StringComparison.OrdinalIgnoreCase)));
                }
            }

            // Then apply the substring search: only lines that contain the
            // query (case-insensitive) are kept.
            if (!string.IsNullOrWhiteSpace(q)) {
                var matches = new List<string>();
                foreach (var p in filteredDoc.Split('\n')) {
                    // Lines are split on '\n' and the trailing '\r' is removed, so files with CRLF
                    // endings compare and join the same way as LF files.
                    var trimmed = p.TrimEnd('\r');
                    if (trimmed.Contains(q, StringComparison.OrdinalIgnoreCase)) matches.Add(trimmed);
                    else if (p.TrimStart().StartsWith(q, StringComparison.OrdinalIgnoreCase)) matches.Add(trimmed);
                }
                // When nothing matches, a single message line is shown instead of an empty box, so
                // the user can tell the search found nothing.
                filteredDoc = matches.Count > 0
                    ? string.Join("\n", matches)
                    : $"\n# No paragraps match '{q}'.\n";
            }

            LicenseRtb.Document = BuildDocument(filteredDoc);
            // Each new document starts at the top, so a narrower result is never left scrolled
            // past its end.
            LicenseRtb.ScrollToHome();
        }

        private void LoadLicense(MainWindow w) {
            // Clearing the key makes the next render run even if the filter and query are
            // unchanged.
            _lastRenderKey = "";
            var docPath = Path.Combine(w.AssetsRoot, S.lic_file);
            // If the file is missing, the localized failure text becomes the document, so the page
            // still renders and the check box still gates Next.
            if (!File.Exists(docPath)) {
                _docRaw = S.t("eula_load_fail");
            } else {
                _docRaw = File.ReadAllText(docPath).Replace("\r\n", "\n");
            }
            RerenderDoc();
        }

        private static readonly Regex UrlRegex = new Regex(
            @"<a?(?:https?|mailto):[^\s<>]{1,400}>?",
            RegexOptions.Compiled);

        // "# " lines become bold headings; links matched by UrlRegex become Hyperlinks that open
        // through SafeUrl (no NavigateUri, so the hosting frame never navigates away).
        private static FlowDocument BuildDocument(string text) {
            var doc = new FlowDocument();
            foreach (var raw in text.Split('\n')) {
                var line = raw.TrimEnd('\r');
                var para = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
                if (line.StartsWith("# ", StringComparison.Ordinal)) {
                    para.Inlines.Add(new Bold(new Run(line.Substring(2))) { FontSize = 16 });
                } else {
                    int pos = 0;
                    foreach (Match m in UrlRegex.Matches(line)) {
                        if (m.Index > pos) para.Inlines.Add(new Run(line.Substring(pos, m.Index - pos)));
                        var url = m.Value.Trim('<', '>').TrimStart('a');
                        var link = new Hyperlink(new Run(url)) { ToolTip = url };
                        link.Click += (_, _) => SafeUrl.Open(url);
                        para.Inlines.Add(link);
                        pos = m.Index + m.Length;
                    }
                    if (pos < line.Length) para.Inlines.Add(new Run(line.Substring(pos)));
                }
                doc.Blocks.Add(para);
            }
            return doc;
        }
    }
}
