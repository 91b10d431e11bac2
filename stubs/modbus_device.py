#!/usr/bin/python3
"""Stand-in for a Modbus TCP device, for trying and testing the Modbus API without real hardware.

Built on Debian's python3-pymodbus (3.0.0): coils, discrete inputs and holding registers are held
in memory, addresses are zero-based, any unit id is answered, and it listens on 127.0.0.1 at --port.
Discrete inputs cannot be written over Modbus, so --inputs sets them at start (for example 1,0,1).
"""
import argparse

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartTcpServer

parser = argparse.ArgumentParser(description=__doc__)
parser.add_argument("--port", type=int, default=5020)
parser.add_argument("--inputs", default="", help="discrete inputs from address 0, as 1,0,1")
args = parser.parse_args()

inputs = [int(bit) for bit in args.inputs.split(",") if bit]
store = ModbusSlaveContext(
    di=ModbusSequentialDataBlock(0, inputs + [0] * (65536 - len(inputs))),
    co=ModbusSequentialDataBlock.create(),
    hr=ModbusSequentialDataBlock.create(),
    ir=ModbusSequentialDataBlock.create(),
    zero_mode=True,
)
StartTcpServer(context=ModbusServerContext(slaves=store, single=True), address=("127.0.0.1", args.port))
