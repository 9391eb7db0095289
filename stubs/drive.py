# Stand-in for the frequency inverter: a Modbus RTU slave on the serial line given as argument.
# Holding registers 0x000..0x6FF (group * 256 + parameter) start at 0 and keep what is written;
# it answers only the address "adres" of src/App.config, and an exception reply outside them.
import sys
import xml.etree.ElementTree as ET
from pymodbus.server import StartSerialServer
from pymodbus.transaction import ModbusRtuFramer
from pymodbus.datastore import ModbusSequentialDataBlock, ModbusSlaveContext, ModbusServerContext

config = ET.parse(sys.argv[2]).getroot()
adres = int(config.find("appSettings/add[@key='adres']").get("value"))
store = ModbusSlaveContext(hr=ModbusSequentialDataBlock(0, [0] * 0x700), zero_mode=True)
StartSerialServer(context=ModbusServerContext(slaves={adres: store}, single=False),
                  framer=ModbusRtuFramer, port=sys.argv[1], baudrate=9600)
