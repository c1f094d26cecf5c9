/*
 * Plain mutable value type holding column and row counts, cell dimensions and overall size.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Layouts
{
	public struct GridProperties
	{
		public int ColumnCount { get; set; }

		public int RowCount { get; set; }

		public double CellWidth { get; set; }

		public double CellHeight { get; set; }

		public Size Size { get; set; }
	}
}
