/*
 * Builds a dialog with one text field, through chained setters that return the same instance.
 * Dialogs.EntryAsync reads Entry, the buttons and the optional OnTextChanged callback to build and
 * validate the page.
 */
using System;

namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// Builds a dialog with one text entry; the OnTextChanged callback decides whether accept is enabled.
/// </summary>
public sealed class EntryDialog : IEntryDialog, IEntryDialogCallback
{
	/// <summary>
	/// The one entry that Entry exposes; SetText and SetPlaceholder write into it.
	/// </summary>
	private readonly DialogEntry _entry = new DialogEntry();

	public string Title { get; private set; }

	public string Message { get; private set; }

	public IDialogEntry Entry => _entry;

	public IDialogButton AcceptButton { get; private set; }

	public IDialogButton CancelButton { get; private set; }

	/// <summary>
	/// When null, Dialogs does no validation and accept stays as the page made it.
	/// </summary>
	public Action<EntryChangedArgs>? OnTextChanged { get; set; }

	public static EntryDialog Create() => new EntryDialog();

	public EntryDialog SetTitle(string title)
	{
		Title = title;
		return this;
	}

	public EntryDialog SetMessage(string message)
	{
		Message = message;
		return this;
	}

	public EntryDialog SetText(string text)
	{
		_entry.Text = text;
		return this;
	}

	public EntryDialog SetPlaceholder(string placeholder)
	{
		_entry.Placeholder = placeholder;
		return this;
	}

	public EntryDialog SetAcceptButton(string text)
	{
		AcceptButton = new DialogButton(text, DialogButtonAction.Primary);
		return this;
	}

	public EntryDialog SetCancelButton(string text)
	{
		CancelButton = new DialogButton(text, DialogButtonAction.Cancel);
		return this;
	}

	public EntryDialog SetOnTextChanged(Action<EntryChangedArgs> onTextChanged)
	{
		OnTextChanged = onTextChanged;
		return this;
	}
}
