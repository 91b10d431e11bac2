/*
 * Speaks Modbus TCP to one device. Each public read or write builds a function body with
 * AddressAndCount. SendAsync wraps that body in an MBAP header, opens a new connection, sends the
 * frame and returns the response data after the function code, which the caller then decodes into
 * bits or big-endian registers. Writes put their values into the body, and Confirms compares the
 * echoed address and count. A static transaction counter is shared by all instances, and each
 * exchange has five seconds to finish.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Modbus_API.Services.ModbusCoreFunctions;

/// <summary>
/// A Modbus TCP client: one connection a request, an MBAP header whose unit id is the slave id,
/// and function codes 01, 02, 03, 15 and 16. An exception response is thrown as an IOException.
/// </summary>
public class ModbusTcpClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Incremented atomically for each frame and shared by all instances; the cast to ushort makes
    /// it wrap, so 65536 is sent as 0.
    /// </summary>
    private static int _transactionId;

    private readonly string _ipAddress;
    private readonly int _port;
    private readonly byte _unitId;

    public ModbusTcpClient(string ipAddress, int port, byte unitId)
    {
        _ipAddress = ipAddress;
        _port = port;
        _unitId = unitId;
    }

    public Task<bool[]> ReadCoilsAsync(ushort startAddress, ushort count) => ReadBitsAsync(1, startAddress, count);

    public Task<bool[]> ReadDiscreteInputsAsync(ushort startAddress, ushort count) => ReadBitsAsync(2, startAddress, count);

    public async Task<ushort[]> ReadHoldingRegistersAsync(ushort startAddress, ushort count)
    {
        byte[] data = await SendAsync(3, AddressAndCount(startAddress, count, 0));
        var registers = new ushort[count];
        for (int i = 0; i < count; i++)
        {
            // data[0] is the byte count, so register i starts at byte 1 + 2i; with a count of 2,
            // bytes 1-2 and 3-4 are read.
            registers[i] = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(1 + 2 * i));
        }
        return registers;
    }

    public async Task<bool> WriteMultipleCoilsAsync(ushort startAddress, bool[] values)
    {
        // Coils are packed eight to a byte, so 10 coils need (10 + 7) / 8 = 2 value bytes.
        byte[] request = AddressAndCount(startAddress, (ushort)values.Length, (values.Length + 7) / 8);
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i])
            {
                // Value bytes follow the 5 bytes of address, count and byte count. Coil i sets bit
                // i % 8 of byte i / 8, least significant bit first, so coil 9 sets bit 1 of
                // request[6].
                request[5 + i / 8] |= (byte)(1 << (i % 8));
            }
        }
        return Confirms(await SendAsync(15, request), request);
    }

    public async Task<bool> WriteMultipleRegistersAsync(ushort startAddress, ushort[] values)
    {
        byte[] request = AddressAndCount(startAddress, (ushort)values.Length, values.Length * 2);
        for (int i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(5 + 2 * i), values[i]);
        }
        return Confirms(await SendAsync(16, request), request);
    }

    private async Task<bool[]> ReadBitsAsync(byte functionCode, ushort startAddress, ushort count)
    {
        byte[] data = await SendAsync(functionCode, AddressAndCount(startAddress, count, 0));
        var bits = new bool[count];
        for (int i = 0; i < count; i++)
        {
            // Bits use the same least-significant-first packing as writes, counted from after the
            // byte count at data[0].
            bits[i] = (data[1 + i / 8] & (1 << (i % 8))) != 0;
        }
        return bits;
    }

    /// <summary>
    /// The request body: start address and count, then, for a write, a byte count and room for the
    /// values.
    /// </summary>
    private static byte[] AddressAndCount(ushort startAddress, ushort count, int valueBytes)
    {
        // A read body is 4 bytes. A write adds the byte count at [4] and the values from [5], so 3
        // registers give 5 + 6 = 11 bytes.
        var body = new byte[valueBytes > 0 ? 5 + valueBytes : 4];
        BinaryPrimitives.WriteUInt16BigEndian(body, startAddress);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(2), count);
        if (valueBytes > 0)
        {
            body[4] = (byte)valueBytes;
        }
        return body;
    }

    /// <summary>
    /// A write is confirmed when the device echoes its start address and count.
    /// </summary>
    private static bool Confirms(byte[] response, byte[] request) => response.AsSpan(0, 4).SequenceEqual(request.AsSpan(0, 4));

    /// <summary>
    /// Sends one request and returns the response's data, after the function code.
    /// </summary>
    private async Task<byte[]> SendAsync(byte functionCode, byte[] body)
    {
        // One token covers the connect, the write and both reads, so the whole exchange must
        // finish within five seconds.
        using var cancellation = new CancellationTokenSource(Timeout);
        using var client = new TcpClient();
        await client.ConnectAsync(_ipAddress, _port, cancellation.Token);
        var stream = client.GetStream();

        // The MBAP header holds the transaction id at [0-1], the protocol id at [2-3] (left zero),
        // the length at [4-5] and the unit id at [6]. The length counts the unit id, the function
        // code and the body, hence 2 + body.Length.
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)Interlocked.Increment(ref _transactionId));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(2 + body.Length));
        frame[6] = _unitId;
        frame[7] = functionCode;
        body.CopyTo(frame, 8);
        await stream.WriteAsync(frame, cancellation.Token);

        var header = new byte[7];
        await stream.ReadExactlyAsync(header, cancellation.Token);
        // The length field includes the unit id already read into header[6], so the rest is length
        // - 1 bytes: the function code plus its data.
        var pdu = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
        await stream.ReadExactlyAsync(pdu, cancellation.Token);

        // A device reports an exception by echoing the function code with the high bit set,
        // followed by the exception code.
        if (pdu[0] == (functionCode | 0x80))
        {
            throw new IOException($"Modbus exception code {pdu[1]} for function {functionCode}.");
        }
        // The function code is dropped here. Reads receive the byte count first; writes receive
        // the echoed address and count.
        return pdu[1..];
    }
}
