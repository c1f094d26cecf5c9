using System;

namespace Bradano.Meps.XPlat.Media.Forms
{
	/// <summary>
	/// Event data carrying one value, such as the position of a seek request.
	/// </summary>
	public class TypedValueEventArgs<T> : EventArgs
	{
		public TypedValueEventArgs(T value)
		{
			Value = value;
		}

		public T Value { get; }
	}
}
