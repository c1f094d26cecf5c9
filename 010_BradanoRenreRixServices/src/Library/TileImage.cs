/*
 * Named tile sizes as width by height. None is the empty size; the others range from 80 by 80 to
 * 324 by 100.
 */
using System.Drawing;

namespace Bradano.RenreRix.Services.Library
{
	public struct TileImage
	{
		public static readonly SizeF None = SizeF.Empty;
		public static readonly SizeF LaunchItem = new SizeF(324F, 100F);
		public static readonly SizeF LibraryItem = new SizeF(100F, 100F);
		public static readonly SizeF LibraryItemCompact = new SizeF(80F, 80F);
		public static readonly SizeF LibraryItemWide = new SizeF(200F, 100F);
	}
}
