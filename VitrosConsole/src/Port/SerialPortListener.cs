/*
 * Builds a configured but closed SerialPort from the bound settings; Application attaches its
 * DataReceived handler and then opens it.
 */
using Microsoft.Extensions.Options;
using System.IO.Ports;

namespace VitrosConsole.Port
{
    public class SerialPortListener
    {
        private readonly SerialPortConfig _portConfig;
        public SerialPortListener(IOptions<SerialPortConfig> options)
        {
            _portConfig = options.Value;
        }

        public SerialPort GetSerialPort()
        {
            SerialPort serialPort = new SerialPort(_portConfig.PortName);
            serialPort.BaudRate = _portConfig.BaudRate;
            // Enum.Parse throws on a null or unknown name, so a bad Parity setting fails here,
            // before the port opens.
            serialPort.Parity = System.Enum.Parse<Parity>(_portConfig.Parity);
            // The cast checks nothing: 1 becomes StopBits.One and 2 StopBits.Two.
            serialPort.StopBits = (StopBits)_portConfig.StopBits;
            serialPort.DataBits = _portConfig.DataBits;
            // FlowControl is a Handshake enum name, read like Parity.
            serialPort.Handshake = System.Enum.Parse<Handshake>(_portConfig.FlowControl);
            return serialPort;
        }
    }
}
