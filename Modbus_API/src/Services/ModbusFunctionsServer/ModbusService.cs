/*
 * Offers each read and write as a call that opens a new ModbusTcpClient through Run. Run wraps any
 * failure in an ApplicationException naming the operation and the endpoint. Typed reads request
 * two or four registers per value and pass them to RegisterConverter. Typed writes convert first
 * and then reuse the plain register write, so their errors say "write holding registers". Nothing
 * is kept between calls.
 */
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
        Run("read holding registers", ipAddress, port, slaveId, client => client.ReadHoldingRegistersAsync(startAddress, numberOfPoints));

    public Task<float[]> ReadHoldingRegistersFloatAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints, bool reversed) =>
        Run("read float holding registers", ipAddress, port, slaveId, async client => RegisterConverter.ToFloats(
            await client.ReadHoldingRegistersAsync(startAddress, (ushort)(numberOfPoints * 2)),
            reversed ? FloatByteOrder.LittleEndian : FloatByteOrder.BigEndian));

    public Task<double[]> ReadHoldingRegistersDoubleAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints, bool reversed) =>
        Run("read double holding registers", ipAddress, port, slaveId, async client => RegisterConverter.ToDoubles(
            await client.ReadHoldingRegistersAsync(startAddress, (ushort)(numberOfPoints * 4)),
            reversed ? DoubleByteOrder.LittleEndian : DoubleByteOrder.BigEndian));

    public Task<long[]> ReadHoldingRegistersLongAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints, bool reversed) =>
        Run("read long holding registers", ipAddress, port, slaveId, async client => RegisterConverter.ToLongs(
            await client.ReadHoldingRegistersAsync(startAddress, (ushort)(numberOfPoints * 4)),
            reversed ? LongByteOrder.LittleEndian : LongByteOrder.BigEndian));

    public Task<bool[]> ReadDigitalInputsAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints) =>
        Run("read discrete inputs", ipAddress, port, slaveId, client => client.ReadDiscreteInputsAsync(startAddress, numberOfPoints));

    public Task<bool[]> ReadCoilAsync(string ipAddress, int port, byte slaveId, ushort startAddress, ushort numberOfPoints) =>
        Run("read coils", ipAddress, port, slaveId, client => client.ReadCoilsAsync(startAddress, numberOfPoints));

    /// <summary>
    /// Unlike the reads, the values come second here, before the port and slave id.
    /// </summary>
    public Task<bool> WriteHoldingRegistersAsync(string ipAddress, ushort[] values, int port, byte slaveId, ushort startAddress) =>
        Run("write holding registers", ipAddress, port, slaveId, client => client.WriteMultipleRegistersAsync(startAddress, values));

    public Task<bool> WriteHoldingRegistersFloatAsync(string ipAddress, float[] values, int port, byte slaveId, ushort startAddress, bool reversed) =>
        WriteHoldingRegistersAsync(ipAddress, RegisterConverter.FromFloats(values, reversed ? FloatByteOrder.LittleEndian : FloatByteOrder.BigEndian), port, slaveId, startAddress);

    public Task<bool> WriteHoldingRegistersDoubleAsync(string ipAddress, double[] values, int port, byte slaveId, ushort startAddress, bool reversed) =>
        WriteHoldingRegistersAsync(ipAddress, RegisterConverter.FromDoubles(values, reversed ? DoubleByteOrder.LittleEndian : DoubleByteOrder.BigEndian), port, slaveId, startAddress);

    public Task<bool> WriteHoldingRegistersLongAsync(string ipAddress, long[] values, int port, byte slaveId, ushort startAddress, bool reversed) =>
        WriteHoldingRegistersAsync(ipAddress, RegisterConverter.FromLongs(values, reversed ? LongByteOrder.LittleEndian : LongByteOrder.BigEndian), port, slaveId, startAddress);

    public Task<bool> WriteCoilAsync(string ipAddress, bool[] values, int port, byte slaveId, ushort startAddress) =>
        Run("write coils", ipAddress, port, slaveId, client => client.WriteMultipleCoilsAsync(startAddress, values));

    /// <summary>
    /// Catches every exception, including the IOException for a device exception response and the
    /// cancellation after the five-second limit, and keeps it as the inner exception.
    /// </summary>
    private static async Task<T> Run<T>(string what, string ipAddress, int port, byte slaveId, Func<ModbusTcpClient, Task<T>> call)
    {
        try
        {
            // A new client is created for each call, so no connection stays open between requests.
            return await call(new ModbusTcpClient(ipAddress, port, slaveId));
        }
        catch (Exception e)
        {
            throw new ApplicationException($"Failed to {what} on {ipAddress}:{port}.", e);
        }
    }
}
