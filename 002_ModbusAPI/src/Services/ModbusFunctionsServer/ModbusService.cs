using Modbus_API.Services.ModbusCoreFunctions;

namespace Modbus_API.Services.ModbusFunctionsServer;

/// <summary>
/// The reads and writes the controller offers. A device failure is thrown as an
/// ApplicationException whose message goes to the caller and whose inner exception tells why.
/// A reversed flag set to true selects the LittleEndian word order.
/// </summary>
public class ModbusService
{
    public Task<ushort[]> ReadHoldingRegistersAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints) =>
        Run("read holding registers", ipAddress, port, () => new ModbusTcpClient(ipAddress, port, slaveId).ReadHoldingRegistersAsync(startAddress, numberOfPoints));

    public Task<float[]> ReadHoldingRegistersFloatAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints, bool reversed) =>
        Run("read float holding registers", ipAddress, port, async () => RegisterConverter.ToFloats(
            await new ModbusTcpClient(ipAddress, port, slaveId).ReadHoldingRegistersAsync(startAddress, (ushort)(numberOfPoints * 2)),
            reversed ? FloatByteOrder.LittleEndian : FloatByteOrder.BigEndian));

    public Task<double[]> ReadHoldingRegistersDoubleAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints, bool reversed) =>
        Run("read double holding registers", ipAddress, port, async () => RegisterConverter.ToDoubles(
            await new ModbusTcpClient(ipAddress, port, slaveId).ReadHoldingRegistersAsync(startAddress, (ushort)(numberOfPoints * 4)),
            reversed ? DoubleByteOrder.LittleEndian : DoubleByteOrder.BigEndian));

    public Task<long[]> ReadHoldingRegistersLongAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints, bool reversed) =>
        Run("read long holding registers", ipAddress, port, async () => RegisterConverter.ToLongs(
            await new ModbusTcpClient(ipAddress, port, slaveId).ReadHoldingRegistersAsync(startAddress, (ushort)(numberOfPoints * 4)),
            reversed ? LongByteOrder.LittleEndian : LongByteOrder.BigEndian));

    public Task<bool[]> ReadDigitalInputsAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints) =>
        Run("read discrete inputs", ipAddress, port, () => new ModbusTcpClient(ipAddress, port, slaveId).ReadDiscreteInputsAsync(startAddress, numberOfPoints));

    public Task<bool[]> ReadCoilAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints) =>
        Run("read coils", ipAddress, port, () => new ModbusTcpClient(ipAddress, port, slaveId).ReadCoilsAsync(startAddress, numberOfPoints));

    public Task<bool> WriteHoldingRegistersAsync(string ipAddress, ushort[] values, int port, byte slaveId, ushort startAddress) =>
        Run("write holding registers", ipAddress, port, () => new ModbusTcpClient(ipAddress, port, slaveId).WriteMultipleRegistersAsync(startAddress, values));

    public Task<bool> WriteHoldingRegistersFloatAsync(string ipAddress, float[] values, int port, byte slaveId, ushort startAddress, bool reversed) =>
        WriteHoldingRegistersAsync(ipAddress, RegisterConverter.FromFloats(values, reversed ? FloatByteOrder.LittleEndian : FloatByteOrder.BigEndian), port, slaveId, startAddress);

    public Task<bool> WriteHoldingRegistersDoubleAsync(string ipAddress, double[] values, int port, byte slaveId, ushort startAddress, bool reversed) =>
        WriteHoldingRegistersAsync(ipAddress, RegisterConverter.FromDoubles(values, reversed ? DoubleByteOrder.LittleEndian : DoubleByteOrder.BigEndian), port, slaveId, startAddress);

    public Task<bool> WriteHoldingRegistersLongAsync(string ipAddress, long[] values, int port, byte slaveId, ushort startAddress, bool reversed) =>
        WriteHoldingRegistersAsync(ipAddress, RegisterConverter.FromLongs(values, reversed ? LongByteOrder.LittleEndian : LongByteOrder.BigEndian), port, slaveId, startAddress);

    public Task<bool> WriteCoilAsync(string ipAddress, bool[] values, int port, byte slaveId, ushort startAddress) =>
        Run("write coils", ipAddress, port, () => new ModbusTcpClient(ipAddress, port, slaveId).WriteMultipleCoilsAsync(startAddress, values));

    private static async Task<T> Run<T>(string what, string ipAddress, int port, Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception e)
        {
            throw new ApplicationException($"Failed to {what} on {ipAddress}:{port}.", e);
        }
    }
}
