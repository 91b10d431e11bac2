using System.ComponentModel.DataAnnotations;

namespace Modbus_API;

/// <summary>
/// Where a request goes: the device's address and port, its unit id and the first address.
/// </summary>
public abstract class ModbusRequest
{
    [Required]
    public string IpAddress { get; set; }
    public int Port { get; set; }
    public byte SlaveId { get; set; }
    public ushort StartAddress { get; set; }
}

/// <summary>
/// A read: how many values to read from StartAddress.
/// </summary>
public abstract class ModbusReadRequest : ModbusRequest
{
    public ushort NumberOfPoints { get; set; }
}

/// <summary>
/// A write: the values written from StartAddress.
/// </summary>
public abstract class ModbusWriteRequest<T> : ModbusRequest
{
    [Required]
    public T[] Values { get; set; }
}

public class ReadHoldingRegistersRequest : ModbusReadRequest { }
public class ReadFloatHoldingRegistersRequest : ModbusReadRequest { public bool FloatReversed { get; set; } }
public class ReadDoubleHoldingRegistersRequest : ModbusReadRequest { public bool DoubletReversed { get; set; } }
public class ReadLongHoldingRegistersRequest : ModbusReadRequest { public bool LongReversed { get; set; } }
public class ReadInputsRequest : ModbusReadRequest { }
public class ReadCoilsRequest : ModbusReadRequest { }

public class WriteHoldingRegistersRequest : ModbusWriteRequest<ushort> { }
public class WriteFloatHoldingRegistersRequest : ModbusWriteRequest<float> { public bool FloatReversed { get; set; } }
public class WriteDoubleHoldingRegistersRequest : ModbusWriteRequest<double> { public bool DoubleReversed { get; set; } }
public class WriteLongHoldingRegistersRequest : ModbusWriteRequest<long> { public bool LongReversed { get; set; } }
public class WriteCoilsRequestModel : ModbusWriteRequest<bool> { }
