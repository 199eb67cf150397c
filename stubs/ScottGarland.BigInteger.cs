// Stand-in for outside code: ScottGarland.BigInteger, an arbitrary-size integer class that no
// package registry serves. It holds only the members that XAdESBES calls and hands the arithmetic
// on to System.Numerics.BigInteger.
using System.Globalization;

namespace ScottGarland
{
    internal class BigInteger
    {
        private readonly System.Numerics.BigInteger value;

        /// <summary>
        /// Reads the digits (0-9, A-F) as an unsigned number in the given radix.
        /// </summary>
        public BigInteger(string digits, int radix)
        {
            foreach (char digit in digits)
                value = value * radix + int.Parse(digit.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The number in decimal digits.
        /// </summary>
        public override string ToString()
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
