using System.IO.Ports;

namespace VitrosConsole.Port
{
    /// <summary>
    /// Bound from the "SerialPort" configuration section. Parity must be a Parity enum name,
    /// FlowControl a Handshake enum name, and StopBits is cast to the StopBits enum.
    /// </summary>
    public class SerialPortConfig
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public int StopBits { get; set; }
        public string Parity { get; set; }
        public string FlowControl { get; set; }
    }
}
