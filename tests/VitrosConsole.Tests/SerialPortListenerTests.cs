/*
 * Builds serial ports from SerialPortListener with fixed settings and checks that the configured
 * strings and numbers become the matching SerialPort enums. The port is never opened, so no serial
 * device is needed.
 */
using Microsoft.Extensions.Options;
using System;
using System.IO.Ports;
using VitrosConsole.Port;
using Xunit;

namespace VitrosConsole.Tests
{
    public class SerialPortListenerTests
    {
        /// <summary>
        /// Only parity and stop bits vary between tests.
        /// </summary>
        private static SerialPort GetSerialPort(string parity, int stopBits) =>
            new SerialPortListener(Options.Create(new SerialPortConfig
            {
                PortName = "COM1", BaudRate = 19200, DataBits = 7, StopBits = stopBits, Parity = parity,
                FlowControl = "RequestToSend",
            })).GetSerialPort();

        [Fact]
        public void GetSerialPort_AppliesSettings()
        {
            using SerialPort port = GetSerialPort("Even", 2);

            // "Even" becomes Parity.Even, 2 becomes StopBits.Two and "RequestToSend" becomes
            // Handshake.RequestToSend.
            Assert.Equal((19200, 7, Parity.Even, StopBits.Two, Handshake.RequestToSend),
                (port.BaudRate, port.DataBits, port.Parity, port.StopBits, port.Handshake));
            // GetSerialPort configures the port but does not open it.
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void GetSerialPort_UnknownParity_Throws()
        {
            // A parity name that matches no Parity value throws.
            Assert.Throws<ArgumentException>(() => GetSerialPort("Sometimes", 1));
        }
    }
}
