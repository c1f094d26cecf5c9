namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// The entry's text after an edit; the callback sets IsValid to allow accepting it.
/// </summary>
public class EntryChangedArgs
{
	public EntryChangedArgs(string value)
	{
		Value = value;
	}

	public string Value { get; }

	public bool IsValid { get; set; }
}
