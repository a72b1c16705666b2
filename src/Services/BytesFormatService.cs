using System;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services
{
    public class BytesFormatService : IBytesFormatService
    {
        readonly string[] SizeSuffixes = 
                          { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// Negative values are formatted by recursing on the absolute value and prefixing a minus
        /// sign. long.MinValue cannot be negated, so it is not a supported input.
        /// </summary>
        public string SizeSuffix(long value, int decimalPlaces= 2)
        {
            if (decimalPlaces < 0)
            {
                throw new ArgumentOutOfRangeException("decimalPlaces");
            }

            if (value < 0) 
            {
                return "-" + SizeSuffix(-value, decimalPlaces);
            }

            if (value == 0)
            {
                // Zero is handled separately because Math.Log(0) is negative infinity and would
                // make mag invalid.
                return string.Format("{0:n" + decimalPlaces + "} bytes", 0);
            }

            // mag is 0 for bytes, 1 for KB, 2, for MB, etc.
            int mag = (int)Math.Log(value, 1024);

            // 1L << (mag * 10) == 2 ^ (10 * mag) 
            // [i.e. the number of bytes in the unit corresponding to mag]
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            // make adjustment when the value is large enough that
            // it would round up to 1000 or more
            if (Math.Round(adjustedSize, decimalPlaces) >= 1000)
            {
                // Moving up one unit keeps output like "1000.00 KB" from appearing: 1048575 bytes
                // is 1023.999 KB, which rounds to 1024.00, so it is shown as 1.00 MB instead.
                mag += 1;
                adjustedSize /= 1024;
            }

            return string.Format("{0:n" + decimalPlaces + "} {1}", 
                adjustedSize, 
                SizeSuffixes[mag]);
        }
    }
}
