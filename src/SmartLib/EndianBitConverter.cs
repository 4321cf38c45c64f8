using System;

namespace SmartLib
{
    /// <summary>
    /// Provides bit conversion methods, fixing endianness of for byte arrays in various formats and sources.
    /// </summary>
    public static class EndianBitConverter
    {
        /// <summary>
        /// Converts an array of bytes into a 32-bit signed integer, correctly implementing endianness.
        /// </summary>
        /// <param name="value">The bytes to convert.</param>
        /// <param name="startIndex">The position in givenArray to convert.</param>
        /// <param name="order">The provided order of value.</param>
        /// <returns>A 32-bit signed integer converted from the bytes beginning at startIndex in the array.</returns>
        /// <exception cref="ArgumentNullException">value is null.</exception>
        /// <exception cref="ArgumentException">startIndex is greater than or equal to value.Length - 3.</exception>
        public static Int32 ToInt32(byte[] value, Int32 startIndex, ProvidedOrder order)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Needs four bytes from startIndex onward. For example, a 6-byte array accepts
            // startIndex 0 to 2. A negative startIndex passes this check and is left to Array.Copy
            // or BitConverter to reject.
            if (startIndex + 4 > value.Length)
            {
                throw new ArgumentException("startIndex invalid (not enough space in value to extract an integer", "startIndex");
            }

            // Bytes are swapped only when the host is little-endian and the data is big-endian.
            // The reversal works on a copy, so the caller's array is never modified.
            if (BitConverter.IsLittleEndian && order == ProvidedOrder.Big)
            {
                byte[] copy = new byte[4];
                Array.Copy(value, startIndex, copy, 0, 4);
                Array.Reverse(copy);
                return BitConverter.ToInt32(copy, 0);
            }
            else
            {
                return BitConverter.ToInt32(value, startIndex);
            }
        }

        /// <summary>
        /// Converts an array of bytes into a 64-bit floating-point value, correctly implementing endianness.
        /// </summary>
        /// <param name="value">The bytes to convert.</param>
        /// <param name="startIndex">The position in givenArray to convert.</param>
        /// <param name="order">The provided order of value.</param>
        /// <returns>A 64-bit floating-point value converted from the bytes beginning at startIndex in the array.</returns>
        /// <exception cref="ArgumentNullException">value is null.</exception>
        /// <exception cref="ArgumentException">startIndex is greater than or equal to value.Length - 7.</exception>
        public static Double ToDouble(byte[] value, Int32 startIndex, ProvidedOrder order)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Needs eight bytes from startIndex onward. For example, a 10-byte array accepts
            // startIndex 0 to 2. A negative startIndex is left to Array.Copy or BitConverter to
            // reject.
            if (startIndex + 8 > value.Length)
            {
                throw new ArgumentException("startIndex invalid (not enough space in value to extract a double", "startIndex");
            }

            // Reverses a copy rather than the caller's array, so value is left unchanged.
            if (BitConverter.IsLittleEndian && order == ProvidedOrder.Big)
            {
                byte[] copy = new byte[8];
                Array.Copy(value, startIndex, copy, 0, 8);
                Array.Reverse(copy);
                return BitConverter.ToDouble(copy, 0);
            }
            else
            {
                return BitConverter.ToDouble(value, startIndex);
            }
        }
    }

    /// <summary>
    /// The byte order a value is provided in.
    /// </summary>
    public enum ProvidedOrder
    {
        /// <summary>
        /// Only Big on a little-endian host causes a swap; any other combination reads the bytes as
        /// stored.
        /// </summary>
        Little,
        Big
    }
}
