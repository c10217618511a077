/*
 * Tests weighbridge reading at three levels. End to end, the request goes through the browser
 * while the indicator program writes frames to a serial device path. Directly,
 * WeighbridgeCapture.ReadParsedWeight is called for the operator messages. Below that,
 * WeighbridgeWeightParser and WeighbridgeSerialSettings are tested for frame parsing and
 * validation. WeighThroughIndicator starts the indicator, waits for the device path and sends with
 * modemLines, so the preloaded library applies. It then always stops the indicator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using eDriver.Weighbridge;
using LogManagerExt;
using Newtonsoft.Json.Linq;
using Xunit;

namespace eDriver.Tests
{
    public class WeighbridgeTests
    {
        const string Port = "/dev/ttyUSB9";
        static readonly Logger Log = new Logger(typeof(WeighbridgeTests));

        /// <summary>Sends the request while the indicator stand-in on Port sends the frames.</summary>
        static JObject WeighThroughIndicator(object request, string frames)
        {
            var indicator = Process.Start(Browser.StartInfo(Path.Combine(Browser.Stubs, "weighbridge", "indicator"), "9 " + frames));
            try
            {
                // Polls at most 100 times at 50 ms, about five seconds, for the device path, then
                // sends anyway.
                for (int i = 0; i < 100 && !File.Exists(Port); i++)
                    System.Threading.Thread.Sleep(50);
                return Browser.Send(request, modemLines: true);
            }
            finally
            {
                // Runs even when Send throws. Waiting for exit means the next fact's indicator
                // does not start while this one still holds the device path.
                Browser.Run("kill", indicator.Id.ToString());
                indicator.WaitForExit();
            }
        }

        /// <summary>
        /// Fails the fact unless the call throws InvalidOperationException, and returns its
        /// message.
        /// </summary>
        static string ErrorFor(DriverData request) =>
            Assert.Throws<InvalidOperationException>(() => WeighbridgeCapture.ReadParsedWeight(request, Log)).Message;

        static WeighbridgeWeightReading Parse(params string[] frames)
        {
            // Each frame becomes byte 0x02, a space, the digits and byte 0x03, all concatenated:
            // "001234" gives "\x02 001234\x03".
            byte[] bytes = Encoding.ASCII.GetBytes(string.Concat(frames.Select(f => "\x02 " + f + "\x03")));
            new WeighbridgeWeightParser().TryParse(bytes, out var reading);
            return reading;
        }

        [Fact]
        public void WeightIsReadFromTheIndicatorFrames()
        {
            // Of the two frames the newer one, 012340, is what the reply reports, as "12340 kg".
            var reply = WeighThroughIndicator(new { PrintType = "Weight", Port, Data = "{\"timeoutMs\":5000}" }, "000800 012340");
            Assert.Equal("#DONE#", (string)reply["msg"]);
            Assert.Equal("12340 kg", (string)reply["data"]);
        }

        [Fact]
        public void OperatorMessagesWhenNoWeightCanBeRead()
        {
            // A port of only whitespace counts as missing.
            Assert.Equal("COM port is required in Port.", ErrorFor(new DriverData { Port = " " }));
            Assert.StartsWith("COM9 is not available. Ports Windows shows: ", ErrorFor(new DriverData { Port = "COM9" }));

            // With no frames the indicator sends nothing, so the port opens but no bytes arrive.
            var silent = WeighThroughIndicator(new { PrintType = "Weight", Port, TimeoutMs = 10 }, "");
            Assert.Equal(Port + " is open, but no bytes arrived within 1 seconds. Check cable, COM port, and serial format.", (string)silent["msg"]);
            // Here bytes arrive but none form a valid weight, which gets a different message.
            var garbled = WeighThroughIndicator(new { PrintType = "Weight", Port, TimeoutMs = 10 }, "12a456");
            Assert.StartsWith("Bytes were received, but no valid parsed weight is available.", (string)garbled["msg"]);
        }

        [Fact]
        public void ParserTakesTheNewestWholeFrameAndChecksStability()
        {
            // The tests' App.config sets Weighbridge.DecimalPlaces to 2.
            Assert.Equal(12.34m, Parse("000500", "001234").Weight);
            // "12a456" and "0012" are both rejected, so the newest valid frame is 000500, which
            // reads as 5.00 with two decimal places.
            Assert.Equal(5m, Parse("000500", "12a456", "0012").Weight);
            // The last frame has no closing 0x03 byte, so the complete 000500 frame before it is
            // used.
            byte[] cutOff = Encoding.ASCII.GetBytes("\x02 000500\x03\x02 0012");
            Assert.True(new WeighbridgeWeightParser().TryParse(cutOff, out var reading));
            Assert.Equal(5m, reading.Weight);
            // Three equal newest readings make the weight stable, as here; two, as in the next two
            // lines, do not.
            Assert.True(Parse("001230", "001240", "001240", "001240").IsStable);
            Assert.False(Parse("001230", "001240", "001240").IsStable);
            Assert.False(Parse("001240", "001240").IsStable);
            Assert.Equal("kg", Parse("001240").Unit);
            // A buffer with no valid frame makes TryParse return false.
            Assert.False(new WeighbridgeWeightParser().TryParse(Encoding.ASCII.GetBytes("\x02 12a456\x03"), out _));
        }

        /// <summary>
        /// Starts from the COM1 defaults, applies one change and expects Validate to throw
        /// InvalidOperationException.
        /// </summary>
        static string ValidationError(Action<WeighbridgeSerialSettings> change)
        {
            var settings = WeighbridgeSerialSettings.CreateDefault("COM1");
            change(settings);
            return Assert.Throws<InvalidOperationException>(() => settings.Validate()).Message;
        }

        [Fact]
        public void SerialSettingsAreValidatedRuleByRule()
        {
            // The unchanged defaults must pass without throwing.
            WeighbridgeSerialSettings.CreateDefault("COM1").Validate();
            Assert.Equal("Data bits must be from 5 to 8.", ValidationError(s => s.DataBits = 9));
            Assert.Equal("Baud rate must be greater than zero.", ValidationError(s => s.BaudRate = 0));
            Assert.Equal("Stop bits must be 1, 1.5, or 2.", ValidationError(s => s.StopBits = System.IO.Ports.StopBits.None));
            // 9 lies outside the named Parity values.
            Assert.Equal("Parity is not valid.", ValidationError(s => s.Parity = (System.IO.Ports.Parity)9));
        }

        [Fact]
        public void RequestFieldsOverrideDataJsonWhichOverridesSettings()
        {
            // Reaching this port error means the serial settings passed validation.
            const string notAvailable = "COM9 is not available.";
            // A dataBits key inside Data reaches validation when the request itself sets no
            // DataBits.
            Assert.Equal("Data bits must be from 5 to 8.", ErrorFor(new DriverData { Port = "COM9", Data = "{\"dataBits\":9}" }));
            // The request's DataBits of 7 replaces the 9 from Data, so validation passes.
            Assert.StartsWith(notAvailable, ErrorFor(new DriverData { Port = "COM9", Data = "{\"DataBits\":9}", DataBits = 7 }));
            // With both baud and Baud keys present, the zero is what gets validated.
            Assert.Equal("Baud rate must be greater than zero.", ErrorFor(new DriverData { Port = "COM9", Data = "{\"baud\":0,\"Baud\":9600}" }));
            // "1.5", "xon/xoff" and "even" are accepted as text values.
            Assert.StartsWith(notAvailable, ErrorFor(new DriverData { Port = "COM9", StopBits = "1.5", Handshake = "xon/xoff", Parity = "even" }));
            Assert.StartsWith(notAvailable, ErrorFor(new DriverData { Port = "COM9", StopBits = "two", Handshake = "RTS and XON/XOFF" }));
            // "None" parses as a name, but None stop bits are rejected with the value in the
            // message.
            Assert.Equal("Stop bits is not valid: None", ErrorFor(new DriverData { Port = "COM9", StopBits = "None" }));
            Assert.Equal("Handshake is not valid: sometimes", ErrorFor(new DriverData { Port = "COM9", Data = "{\"handshake\":\"sometimes\"}" }));
        }
    }
}
