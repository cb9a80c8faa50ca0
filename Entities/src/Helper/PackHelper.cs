namespace Entities.Helper
{
    /// <summary>
    /// Helper to pack multiple values into a single
    /// </summary>
    public static class PackHelper
    {
        /// <summary>
        /// Packs the specified x and y into a single integer packet.
        /// </summary>
        /// <param name="lowWord">The low 16 bits.</param>
        /// <param name="highWord">The high 16 bits.</param>
        /// <returns>The packed value.</returns>
        public static int MakeInt(int lowWord, int highWord)
        {
            return (highWord << 16) | (lowWord & 0xFFFF);
        }

        /// <summary>
        /// Unpacks the packed value first component.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>First component packed.</returns>
        public static int GetLoWord(int value)
        {
            // The short cast sign-extends, so values survive a round trip only inside
            // -32768..32767.
            return (short)(value & 0xFFFF);
        }

        /// <summary>
        /// Unpacks the packed value second component.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Second component packed.</returns>
        public static int GetHiWord(int value)
        {
            return (short)(value >> 16);
        }

        /// <summary>
        /// bitIndex must be 0..7; higher bits fall outside the byte and are lost.
        /// </summary>
        public static void SetBitValue(ref byte value, byte bitIndex)
        {
            value |= (byte)(1 << bitIndex);
        }

        public static bool IsBitValueSet(byte value, byte bitIndex)
        {
            return (value & (1 << bitIndex)) != 0;
        }
    }
}
