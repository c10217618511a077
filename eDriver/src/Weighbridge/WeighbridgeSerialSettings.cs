/*
 * Holds the serial line settings for one weighbridge port and checks that they are usable before a
 * port is opened. CreateDefault gives 2400 baud, 8 data bits, no parity, one stop bit and no flow
 * control. Validate rejects a blank port name, a non-positive baud rate, data bits outside 5 to 8,
 * undefined enum values and StopBits.None.
 */
using System;
using System.IO.Ports;

namespace eDriver.Weighbridge
{
    public sealed class WeighbridgeSerialSettings
    {
        public const int DefaultBaudRate = 2400;
        public const int DefaultDataBits = 8;

        public string PortName { get; set; }

        public int BaudRate { get; set; }

        public int DataBits { get; set; }

        public Parity Parity { get; set; }

        public StopBits StopBits { get; set; }

        public Handshake Handshake { get; set; }

        public bool DtrEnable { get; set; }

        public bool RtsEnable { get; set; }

        public static WeighbridgeSerialSettings CreateDefault(string portName)
        {
            return new WeighbridgeSerialSettings
            {
                PortName = portName,
                BaudRate = DefaultBaudRate,
                DataBits = DefaultDataBits,
                Parity = Parity.None,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false
            };
        }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(PortName))
                throw new InvalidOperationException("Select a COM port.");

            if (BaudRate <= 0)
                throw new InvalidOperationException("Baud rate must be greater than zero.");

            if (DataBits < 5 || DataBits > 8)
                throw new InvalidOperationException("Data bits must be from 5 to 8.");

            // Enum.IsDefined catches numeric values cast into the enum, such as (Parity)7, which
            // the property setter does not reject.
            if (!Enum.IsDefined(typeof(Parity), Parity))
                throw new InvalidOperationException("Parity is not valid.");

            if (StopBits == StopBits.None || !Enum.IsDefined(typeof(StopBits), StopBits))
                throw new InvalidOperationException("Stop bits must be 1, 1.5, or 2.");

            if (!Enum.IsDefined(typeof(Handshake), Handshake))
                throw new InvalidOperationException("Handshake is not valid.");
        }
    }
}
