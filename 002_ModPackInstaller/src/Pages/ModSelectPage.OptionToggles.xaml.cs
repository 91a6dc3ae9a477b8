/*
 * Handles clicks and edits on the mod-selection page. Each option-row handler passes a fixed
 * option id to one shared routine that flips a toggle option, and one handler steps a choice
 * option to its next entry. Both paths sync the controls, build an id lookup from the selected
 * mod's options, and change the value while _suppressOptionValueChanged is set. They then refresh
 * the detail panel and the option hint. The other handlers re-apply the list filters and persist
 * page state after search, view-mode or bulk selection changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ModPackInstaller.Services;

namespace ModPackInstaller.Pages;

public partial class ModSelectPage : Page, IWizardPage
{
	/// <summary>
	/// Returns the option's ToggleValue only when the id exists and the option is a Toggle; a
	/// missing id or an option of another type returns fallback.
	/// </summary>
	private static bool GetToggleValue(IDictionary<string, ModOptionItem> lookup, string optionId, bool fallback)
	{
		if (lookup.TryGetValue(optionId, out var option) && option.Type == ModOptionType.Toggle)
		{
			return option.ToggleValue;
		}
		return fallback;
	}

	/// <summary>
	/// An id that is missing, points to a non-Choice option, or has a null or empty
	/// SelectedChoiceId all return fallback.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string GetChoiceValue(IDictionary<string, ModOptionItem> lookup, string optionId, string fallback)
	{
		if (lookup.TryGetValue(optionId, out var option) && option.Type == ModOptionType.Choice && !string.IsNullOrEmpty(option.SelectedChoiceId))
		{
			return option.SelectedChoiceId;
		}
		return fallback;
	}

	private void HandleOptionValueChanged(string slotPathId)
	{
		ModItem? mod = GetSelectedMod();
		if (mod == null)
		{
			return;
		}
		// Called before the lookup is built, so the flip below acts on options after the controls
		// have been synced.
		SyncOptionUiFromControls();
		Dictionary<string, ModOptionItem> lookup = ModOptionsLoader.BuildLookup(mod.Options);
		// Unknown ids and options that are not Toggle are ignored, so the click changes nothing.
		if (!lookup.TryGetValue(slotPathId, out var value) || value.Type != ModOptionType.Toggle)
		{
			return;
		}
		// The flag is cleared in finally, so it cannot stay set if the assignment throws.
		_suppressOptionValueChanged = true;
		try
		{
			value.ToggleValue = !value.ToggleValue;
			_selectedOption = value;
		}
		finally
		{
			_suppressOptionValueChanged = false;
		}
		// The refresh reads the _selectedMod field, not the local mod.
		RefreshDetailPanel(_selectedMod, ensureOptionsLookup: true);
		RefreshOptionHintAfterSelection();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_CoreClick(object sender, MouseButtonEventArgs e)
	{
		// The row handlers differ only in the option id they pass.
		HandleOptionValueChanged("body_groin_koala_core");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_MarkingsClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_marks_open");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_BrowClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_brow_bump");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_SlitPupilClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_slit_pupil");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_NoWhiteClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_no_white");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_BoopNoseClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_boop_nose");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_CheekMarksClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_cheek_marks");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_FaceBlushClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_blush");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_EmoteBlushClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_emote_blush");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_StarryEyesClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_starry_eyes");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OptionRow_HeartEyesClick(object sender, MouseButtonEventArgs e)
	{
		HandleOptionValueChanged("face_heart_eyes");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void CycleChoice_KoalaBulgeClick(object sender, MouseButtonEventArgs e)
	{
		ModItem? mod = GetSelectedMod();
		if (mod == null)
		{
			return;
		}
		SyncOptionUiFromControls();
		Dictionary<string, ModOptionItem> lookup = ModOptionsLoader.BuildLookup(mod.Options);
		// Unlike the toggle path, the option's Type is not checked; only a non-empty Choices list
		// is required.
		if (!lookup.TryGetValue("body_groin_koala_bulge", out var opt) || opt.Choices.Count == 0)
		{
			return;
		}
		// The match ignores case. FindIndex gives -1 when nothing matches, so the first choice is
		// picked. With three choices and index 2 selected, (2 + 1) % 3 wraps to 0.
		int nextIndex = (opt.Choices.FindIndex((ModOptionChoiceItem choice) => string.Equals(choice.Id, opt.SelectedChoiceId, StringComparison.OrdinalIgnoreCase)) + 1) % opt.Choices.Count;
		_suppressOptionValueChanged = true;
		try
		{
			opt.SelectedChoiceId = opt.Choices[nextIndex].Id;
			_selectedOption = opt;
		}
		finally
		{
			_suppressOptionValueChanged = false;
		}
		RefreshDetailPanel(_selectedMod, ensureOptionsLookup: true);
		RefreshOptionHintAfterSelection();
	}

	private void ModSearchBox_TextChanged(object sender, RoutedEventArgs e)
	{
		ApplyModListFilters();
		PersistModSelectState();
	}

	private void ViewModeCombo_SelectionChanged(object sender, RoutedEventArgs e)
	{
		ApplyModListFilters();
		PersistModSelectState();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SelectAllMods_Click(object sender, RoutedEventArgs e)
	{
		// Every mod is marked, including those hidden by the current filter, and then the filters
		// are re-applied.
		foreach (ModListItemViewModel item in _allMods)
		{
			item.IsSelected = true;
		}
		ApplyModListFilters();
		PersistModSelectState();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void DeselectAllMods_Click(object sender, RoutedEventArgs e)
	{
		foreach (ModListItemViewModel item in _allMods)
		{
			item.IsSelected = false;
		}
		ApplyModListFilters();
		PersistModSelectState();
	}
}
