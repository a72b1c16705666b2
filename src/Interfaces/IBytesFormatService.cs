/*
 * Formats a byte count with a size suffix; push progress logging uses it.
 */
namespace Bralavia.SourceVersionControl.Interfaces
{
  public interface IBytesFormatService
  {
    //Method SizeSuffix
    string SizeSuffix(long value, int decimalPlaces = 1);
  }
}
