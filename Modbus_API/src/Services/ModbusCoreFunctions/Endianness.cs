/*
 * Three two-value byte-order enums, one each for double, float and long.
 */
namespace Modbus_API.Services.ModbusCoreFunctions;

public enum DoubleByteOrder
{
    LittleEndian,
    BigEndian
}

public enum FloatByteOrder
{
    LittleEndian,
    BigEndian
}

public enum LongByteOrder
{
    LittleEndian,
    BigEndian
}
