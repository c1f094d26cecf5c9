/*
 * Holds Fody and ReactiveUI version strings as internal constants.
 */
namespace RenreRix.Forms_Fody {
  internal class ProcessedByFody {
    internal const string FodyVersion = "6.1.1.0";
    internal const string ReactiveUI = "11.4.1.55303";
  }
}
