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
	/// Returns the fallback when the id is absent or names a non-toggle option.
	/// </summary>
	private static bool GetToggleValue(IDictionary<string, ModOptionItem> lookup, string optionId, bool fallback)
	{
		if (lookup.TryGetValue(optionId, out var option) && option.Type == ModOptionType.Toggle)
		{
			return option.ToggleValue;
		}
		return fallback;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string GetChoiceValue(IDictionary<string, ModOptionItem> lookup, string optionId, string fallback)
	{
		// A choice option with no selected id also falls back, so callers never get null or an
		// empty id.
		if (lookup.TryGetValue(optionId, out var option) && option.Type == ModOptionType.Select && !string.IsNullOrEmpty(option.SelectedChoiceId))
		{
			return option.SelectedChoiceId;
		}
		return fallback;
	}
}
