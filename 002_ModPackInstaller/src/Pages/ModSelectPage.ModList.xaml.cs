/*
 * Drives the wizard's mod list step: the chosen category sets filter fields that FilterMods
 * applies, list selection feeds the preview pane, and the Next handler passes ticked items to the
 * main window. ShowModPreview writes the shared fields _configuredMod, _selectedMod and
 * _selectedOption, and SelectDefaultMod reads them. BuildCategories needs _allMods filled first,
 * since its counts and the default selection come from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ModPackInstaller.Helpers;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages {
    public partial class ModSelectPage : Page, IWizardPage {
        public void OnNext(MainWindow w) {
            // Collects the mod behind every ticked list item, in list order; an empty result keeps
            // the wizard on this page.
            var selected = _allMods.Where(i => i.IsSelected).Select(i => i.Mod).ToList();
            if (selected.Count == 0) {
                MessageBox.Show("Не выбрано ни одного мода или опции.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The selection is stored and saved before navigating, so the installing page starts
            // from the saved choice.
            w.RememberPackageSelection(selected);
            w.SaveSelectionBeforeInstall();
            w.NavigateTo(new InstallingPage(w), true);
        }

        private void BuildCategories() {
            var currentPackage = GetCurrentPackage();
            // Мод-пак → категории опций; обычный пак → категории модов.
            bool optionMode = currentPackage != null && currentPackage.Options.Count > 0;
            _categories = new List<CategoryViewModel>();
            if (optionMode) {
                // Here the "all" count is the package's option count, so it can differ from the
                // number of listed mods; blank option categories keep a blank name but get a
                // placeholder filter value.
                _categories.Add(new CategoryViewModel { Name = "Все", Count = currentPackage.Options.Count, FilterValue = null, IsOptionCategory = true });
                // Option categories follow the "all" entry in the order they first appear, unsorted.
                foreach (var g in currentPackage.Options.GroupBy(o => o.Category).ToList())
                    _categories.Add(new CategoryViewModel { Name = g.Key, Count = g.Count(), FilterValue = string.IsNullOrWhiteSpace(g.Key) ? "未分类" : g.Key, IsOptionCategory = true });
            } else {
                // Mod categories are sorted by name, unlike option categories.
                var groups = _allMods.GroupBy(m => m.Mod.Category).OrderBy(g => g.Key).ToList();
                _categories.Add(new CategoryViewModel { Name = "Все", Count = _allMods.Count, FilterValue = null, IsOptionCategory = false });
                foreach (var g in groups)
                    _categories.Add(new CategoryViewModel { Name = g.Key, Count = g.Count(), FilterValue = g.Key, IsOptionCategory = false });
            }
            ListCategories.ItemsSource = _categories;
            // Setting index 0 raises ListCategories_SelectionChanged, so the list is filtered
            // right after it is built.
            ListCategories.SelectedIndex = 0;
        }

        private void ListCategories_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var selected = ListCategories.SelectedItem as CategoryViewModel;
            if (selected == null) return;
            _categoryFilter = selected.FilterValue;
            _isOptionCategoryFilter = selected.IsOptionCategory;
            // Option categories need a mod that has options in the preview, so one is picked
            // before filtering.
            if (_isOptionCategoryFilter)
                SelectDefaultMod();
            FilterMods();
        }

        private void SelectDefaultMod() {
            // Keeps the current mod if it already has options; otherwise, with mods A (0 options)
            // and B (2 options), B is chosen.
            if (_configuredMod != null && _configuredMod.Options.Count > 0) return;
            var first = _allMods.FirstOrDefault(i => i.Mod.Options.Count > 0);
            if (first != null) {
                // Setting SelectedItem can also raise ListMods_SelectionChanged; the second
                // preview call keeps the option, because _configuredMod already matches.
                ListMods.SelectedItem = first;
                ShowModPreview(first);
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e) {
            TbSearch.Text = "";
            if (ListCategories.Items.Count > 0)
                ListCategories.SelectedIndex = 0;
            // Called directly because setting the index to 0 raises no event when the first
            // category is already selected.
            SelectDefaultMod();
        }

        private void ListMods_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (ListMods.SelectedItem is ModListItemViewModel item)
                ShowModPreview(item);
        }

        private void ShowModPreview(ModListItemViewModel item) {
            if (item == null) {
                ImgPreview.Source = null;
                ImgPreview.Visibility = Visibility.Collapsed;
                HudPreviewPanel.Visibility = Visibility.Visible;
                TbDescription.Text = "";
                TbModTitle.Text = "";
                TbModCategory.Text = "";
                ShowModHudStatNodes(null, addStatsTopDecoration: true);
                return;
            }
            // A chosen option belongs to one mod, so switching mods clears it, while showing the
            // same mod again keeps it.
            if (_configuredMod != item.Mod) _selectedOption = null;
            _configuredMod = item.Mod;
            _selectedMod = item;
            TbModTitle.Text = item.Mod.Title;
            TbModCategory.Text = string.IsNullOrWhiteSpace(item.Mod.Category) ? "" : item.Mod.Category;
            TbDescription.Text = item.Mod.Description ?? "";
            if (item.Mod.Options.Count > 0) {
                ImgPreview.Source = null;
                ImgPreview.Visibility = Visibility.Collapsed;
                HudPreviewPanel.Visibility = Visibility.Visible;
            }
            else {
                var previewPath = _installService?.GetPreviewFullPath(item.Mod.ImagePath) ?? "";
                var bmp = !string.IsNullOrEmpty(previewPath) ? ImageHelper.TryLoad(previewPath) : null;
                ImgPreview.Source = bmp;
                ImgPreview.Visibility = bmp != null ? Visibility.Visible : Visibility.Collapsed;
                // An empty path or an image that fails to load falls back to the HUD panel instead
                // of a blank image.
                HudPreviewPanel.Visibility = bmp != null ? Visibility.Collapsed : Visibility.Visible;
            }
            ShowModHudStatNodes(item.Mod, addStatsTopDecoration: true);
            LoadSkillList();
        }
    }
}
