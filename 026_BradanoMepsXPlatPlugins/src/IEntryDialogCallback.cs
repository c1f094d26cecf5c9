/*
 * Holds a nullable, settable handler that takes EntryChangedArgs.
 */
using System;

namespace Bradano.Meps.XPlat.Plugins;

internal interface IEntryDialogCallback
{
	Action<EntryChangedArgs>? OnTextChanged { get; set; }
}
