/*
 * Converts between 16-bit registers and 32- or 64-bit values by packing words into a ulong and
 * reinterpreting its bits. Combine and Split use the same index rule, so a value that is split and
 * then combined with the same order comes back unchanged. The order flag only decides whether the
 * first or the last register of each group holds the most significant word.
 */
namespace Modbus_API.Services.ModbusCoreFunctions;

/// <summary>
/// Turns holding registers into float, double and long values and back: 2 registers a float, 4 a
/// double or a long. BigEndian puts the most significant word in the first register; the bytes of
/// one register stay as Modbus sends them.
/// </summary>
public static class RegisterConverter
{
    public static float[] ToFloats(ushort[] registers, FloatByteOrder order) =>
        Combine(registers, 2, order == FloatByteOrder.BigEndian, bits => BitConverter.Int32BitsToSingle((int)bits));

    public static double[] ToDoubles(ushort[] registers, DoubleByteOrder order) =>
        Combine(registers, 4, order == DoubleByteOrder.BigEndian, bits => BitConverter.Int64BitsToDouble((long)bits));

    public static long[] ToLongs(ushort[] registers, LongByteOrder order) =>
        Combine(registers, 4, order == LongByteOrder.BigEndian, bits => (long)bits);

    public static ushort[] FromFloats(float[] values, FloatByteOrder order) =>
        Split(values, 2, order == FloatByteOrder.BigEndian, value => (uint)BitConverter.SingleToInt32Bits(value));

    public static ushort[] FromDoubles(double[] values, DoubleByteOrder order) =>
        Split(values, 4, order == DoubleByteOrder.BigEndian, value => (ulong)BitConverter.DoubleToInt64Bits(value));

    public static ushort[] FromLongs(long[] values, LongByteOrder order) =>
        Split(values, 4, order == LongByteOrder.BigEndian, value => (ulong)value);

    private static T[] Combine<T>(ushort[] registers, int wordsPerValue, bool bigEndian, Func<ulong, T> fromBits)
    {
        // Integer division drops trailing registers that don't fill a whole value; 5 registers
        // give 2 floats, and the fifth register is ignored.
        var values = new T[registers.Length / wordsPerValue];
        for (int v = 0; v < values.Length; v++)
        {
            ulong bits = 0;
            for (int w = 0; w < wordsPerValue; w++)
            {
                // Words are shifted in most significant first: register 0 of the group for
                // BigEndian, otherwise the last one. For example, registers [0x3F80, 0x0000] read
                // BigEndian give bits 0x3F800000, which is 1.0f.
                int index = v * wordsPerValue + (bigEndian ? w : wordsPerValue - 1 - w);
                bits = (bits << 16) | registers[index];
            }
            values[v] = fromBits(bits);
        }
        return values;
    }

    private static ushort[] Split<T>(T[] values, int wordsPerValue, bool bigEndian, Func<T, ulong> toBits)
    {
        var registers = new ushort[values.Length * wordsPerValue];
        for (int v = 0; v < values.Length; v++)
        {
            ulong bits = toBits(values[v]);
            for (int w = 0; w < wordsPerValue; w++)
            {
                int index = v * wordsPerValue + (bigEndian ? w : wordsPerValue - 1 - w);
                // Word w takes the w-th most significant 16 bits. For two words the shifts are 16
                // and then 0, and the ushort cast keeps only the low 16 bits.
                registers[index] = (ushort)(bits >> (16 * (wordsPerValue - 1 - w)));
            }
        }
        return registers;
    }
}
