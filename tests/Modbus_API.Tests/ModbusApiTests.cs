/*
 * Drives a running Modbus API process over HTTP and checks its answers, its month log and the cap
 * of ten counted requests. Requests the cap does not count share one process through an xUnit
 * class fixture. Each counting test builds its own ModbusApiProcess, with a device seeded by
 * deviceInputs, and disposes it through using. Get and Post send the requests, and Values and
 * Error read the response body.
 */
using System.Net;

/// <summary>
/// Requests that the unactivated limit does not count share one API process: refused credentials,
/// invalid input and a device that does not answer.
/// </summary>
public class UncountedRequestTests : IClassFixture<UncountedRequestTests.Api>
{
    /// <summary>
    /// xUnit builds one Api for the whole class and disposes it after the last test, so all three
    /// tests hit the same process.
    /// </summary>
    public sealed class Api : IDisposable
    {
        public ModbusApiProcess Process { get; } = new ModbusApiProcess();
        public void Dispose() => Process.Dispose();
    }

    private readonly ModbusApiProcess _api;

    public UncountedRequestTests(Api api) => _api = api.Process;

    [Fact]
    public void EveryEndpointAsksForBasicCredentials()
    {
        string read = $"ReadHoldingRegisters?{_api.Device}&NumberOfPoints=1";
        // Both a missing header and a wrong password must give 401, while the call without a
        // credentials argument, used everywhere else, is accepted.
        Assert.Equal(HttpStatusCode.Unauthorized, _api.Get(read, credentials: null).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, _api.Get(read, credentials: "modbus:wrong").StatusCode);
    }

    [Fact]
    public void ARequestWithoutIpAddressIsInvalid()
    {
        var response = _api.Get("ReadCoils?Port=502&NumberOfPoints=1");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("The IpAddress field is required.", ModbusApiProcess.Body(response));
    }

    [Fact]
    public void ADeviceThatDoesNotAnswerGivesTheServiceMessageAndIsLogged()
    {
        // The fixture is built without deviceInputs and the test expects connection refused at
        // DevicePort. The response carries the service's message with the address, and the log
        // keeps the socket error.
        string error = ModbusApiProcess.Error(_api.Get($"ReadHoldingRegisters?{_api.Device}&NumberOfPoints=1"));

        Assert.Equal($"Failed to read holding registers on 127.0.0.1:{_api.DevicePort}.", error);
        Assert.Contains("[ERR] Modbus Service Error.  Connection refused", _api.MonthLog());
    }
}

/// <summary>
/// Each test starts its own API process and device, so the requests it makes are the only ones
/// the unactivated limit counts.
/// </summary>
public class DeviceTests
{
    [Fact]
    public void ReadsAnswerTenTimesThenAreRefusedAndLogged()
    {
        using var api = new ModbusApiProcess(deviceInputs: "0");
        // All ten reads from a fresh process are answered; the eleventh is the first refused, and
        // the refusal is logged as an error.
        for (int request = 1; request <= 10; request++)
        {
            Assert.Equal(new ushort[] { 0 }, api.Values<ushort>(api.Get($"ReadHoldingRegisters?{api.Device}&NumberOfPoints=1")));
        }

        Assert.Equal("unlicensed version maximum 10 requests", ModbusApiProcess.Error(api.Get($"ReadHoldingRegisters?{api.Device}&NumberOfPoints=1")));
        Assert.Contains("[ERR] unlicensed version maximum 10 requests", api.MonthLog());
    }

    [Fact]
    public void AWriteAfterNineCountedRequestsIsRefusedBeforeTheDevice()
    {
        using var api = new ModbusApiProcess(deviceInputs: "0");
        // After nine counted reads, whose values are ignored, the write is refused with the cap's
        // message instead of reaching the device.
        for (int request = 1; request <= 9; request++)
        {
            api.Values<bool>(api.Get($"ReadCoils?{api.Device}&NumberOfPoints=1"));
        }

        Assert.Equal("unlicensed version maximum 10 requests", ModbusApiProcess.Error(api.Post("WriteCoils", 0, new[] { true })));
    }

    [Fact]
    public void WrittenHoldingRegistersReadBackRaw()
    {
        using var api = new ModbusApiProcess(deviceInputs: "0");

        // Reading five from 6 spans one untouched register each side of the write at 7 to 9, so 0
        // at 6 and 10, and 65535 comes back unsigned.
        Assert.Equal(HttpStatusCode.OK, api.Post("WriteHoldingRegisters", 7, new ushort[] { 1, 2, 65535 }).StatusCode);
        Assert.Equal(new ushort[] { 0, 1, 2, 65535, 0 }, api.Values<ushort>(api.Get($"ReadHoldingRegisters?{api.Device}&StartAddress=6&NumberOfPoints=5")));
    }

    [Theory]
    [InlineData("Float", "FloatReversed", "FloatReversed", new double[] { 1, -2.5 }, new ushort[] { 0x3F80, 0, 0xC020, 0 }, new ushort[] { 0, 0x3F80, 0, 0xC020 })]
    [InlineData("Double", "DoubleReversed", "DoubletReversed", new double[] { -2.5, 1 }, new ushort[] { 0xC004, 0, 0, 0, 0x3FF0, 0, 0, 0 }, new ushort[] { 0, 0, 0, 0xC004, 0, 0, 0, 0x3FF0 })]
    [InlineData("Long", "LongReversed", "LongReversed", new double[] { 0x0001000200030004, -2 }, new ushort[] { 1, 2, 3, 4, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFE }, new ushort[] { 4, 3, 2, 1, 0xFFFE, 0xFFFF, 0xFFFF, 0xFFFF })]
    public void TypedValuesRoundTripInBothWordOrders(string type, string writeFlag, string readFlag, double[] values, ushort[] bigEndian, ushort[] littleEndian)
    {
        using var api = new ModbusApiProcess(deviceInputs: "0");
        // The Long routes take integers, so the values are cast to long; 0x0001000200030004 is
        // below 2^53, so the double holds it exactly.
        object written = type == "Long" ? values.Select(value => (long)value).ToArray() : values;
        // The read route is spelt ReadDoublHoldingRegisters.
        string readRoute = type == "Double" ? "ReadDoublHoldingRegisters" : $"Read{type}HoldingRegisters";

        Assert.Equal(HttpStatusCode.OK, api.Post($"Write{type}HoldingRegisters", 0, written).StatusCode);
        Assert.Equal(HttpStatusCode.OK, api.Post($"Write{type}HoldingRegisters", 20, written, writeFlag).StatusCode);

        // Raw words show both orders: Float 1 and -2.5 are 0x3F80,0 and 0xC020,0 high word first.
        // The reversed write at 20 swaps each value's words to 0,0x3F80 and 0,0xC020, and Long -2
        // ends 0xFFFE in one order and starts with it in the other.
        Assert.Equal(bigEndian, api.Values<ushort>(api.Get($"ReadHoldingRegisters?{api.Device}&StartAddress=0&NumberOfPoints={bigEndian.Length}")));
        Assert.Equal(littleEndian, api.Values<ushort>(api.Get($"ReadHoldingRegisters?{api.Device}&StartAddress=20&NumberOfPoints={littleEndian.Length}")));
        // NumberOfPoints counts typed values, so 2 spans four or eight registers; the row's
        // readFlag decodes the block written at 20.
        Assert.Equal(values, api.Values<double>(api.Get($"{readRoute}?{api.Device}&StartAddress=0&NumberOfPoints=2")));
        Assert.Equal(values, api.Values<double>(api.Get($"{readRoute}?{api.Device}&StartAddress=20&NumberOfPoints=2&{readFlag}=true")));
    }

    [Fact]
    public void DiscreteInputsReadAsTheDeviceHoldsThem()
    {
        using var api = new ModbusApiProcess(deviceInputs: "1,0,1,1");

        // Only four inputs are seeded, and the fifth address reads false.
        Assert.Equal(new[] { true, false, true, true, false }, api.Values<bool>(api.Get($"ReadInputs?{api.Device}&StartAddress=0&NumberOfPoints=5")));
    }

    [Fact]
    public void WrittenCoilsReadBack()
    {
        using var api = new ModbusApiProcess(deviceInputs: "0");

        // Nine coils at 5 cover 5 to 13; reading eleven from 4 adds a false at 4 and at 14.
        Assert.Equal(HttpStatusCode.OK, api.Post("WriteCoils", 5, new[] { true, false, true, true, false, false, false, false, true }).StatusCode);
        Assert.Equal(new[] { false, true, false, true, true, false, false, false, false, true, false }, api.Values<bool>(api.Get($"ReadCoils?{api.Device}&StartAddress=4&NumberOfPoints=11")));
    }
}
