/*
 * Collects the title, message and up to three buttons of a confirm dialog through chained setters,
 * plus option sets keyed by platform type. Dialogs.ConfirmAsync shows the secondary, cancel and
 * accept buttons in that order. Buttons that are never set stay null.
 */
using System;
using System.Collections.Generic;
using Bradano.Meps.XPlat.Plugins.Platform;

namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// Builds a confirm dialog of up to three buttons; On&lt;TPlatform&gt;() collects per-platform options.
/// </summary>
public sealed class ConfirmDialog : IConfirmDialog
{
	public string Title { get; private set; }

	public string Message { get; private set; }

	public IDialogButton AcceptButton { get; private set; }

	public IDialogButton SecondaryButton { get; private set; }

	public IDialogButton CancelButton { get; private set; }

	/// <summary>
	/// Holds one keys object per platform type, created by the first On call for that type.
	/// </summary>
	public IDictionary<Type, IPlatformSpecificKeys> PlatformSpecifics { get; } = new Dictionary<Type, IPlatformSpecificKeys>();

	public static ConfirmDialog Create() => new ConfirmDialog();

	public IPlatformSpecificKeys<TPlatform, IConfirmDialog> On<TPlatform>() where TPlatform : IPlatform
	{
		// Repeat calls for the same platform return the same object, so options set through it
		// accumulate.
		if (!PlatformSpecifics.TryGetValue(typeof(TPlatform), out var keys))
		{
			keys = new PlatformSpecificKeys<TPlatform, IConfirmDialog>();
			PlatformSpecifics.Add(typeof(TPlatform), keys);
		}

		// Entries added by this method were created as this exact generic type, so the cast
		// matches them.
		return (IPlatformSpecificKeys<TPlatform, IConfirmDialog>) keys;
	}

	public ConfirmDialog SetTitle(string title)
	{
		Title = title;
		return this;
	}

	public ConfirmDialog SetMessage(string message)
	{
		Message = message;
		return this;
	}

	public ConfirmDialog SetAcceptButton(string text)
	{
		// Each button setter replaces any earlier button of its kind and tags it with the matching
		// DialogButtonAction.
		AcceptButton = new DialogButton(text, DialogButtonAction.Primary);
		return this;
	}

	public ConfirmDialog SetSecondaryButton(string text)
	{
		SecondaryButton = new DialogButton(text, DialogButtonAction.Secondary);
		return this;
	}

	public ConfirmDialog SetCancelButton(string text)
	{
		CancelButton = new DialogButton(text, DialogButtonAction.Cancel);
		return this;
	}
}
