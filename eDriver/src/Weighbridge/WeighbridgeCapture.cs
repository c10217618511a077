/*
 * Reads one weight from a weighbridge indicator on a serial port and returns it as text such as
 * "1250 kg". ReadParsedWeight merges serial options from the request's JSON Data and its typed
 * fields, builds and validates WeighbridgeSerialSettings, and checks that the port is listed
 * before opening it. It then polls the port, adding every received byte to a single buffer and
 * reparsing that whole buffer with a shared WeighbridgeWeightParser until a reading is accepted or
 * the deadline passes. Every failure is raised as InvalidOperationException with a message meant
 * for the operator, and the port is closed and disposed on every path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace eDriver.Weighbridge
{
    public static class WeighbridgeCapture
    {
        /// <summary>
        /// One parser instance is shared by all calls; it keeps no per-call state, because each
        /// call parses the buffer it is given.
        /// </summary>
        static readonly WeighbridgeWeightParser Parser = new WeighbridgeWeightParser();

        /// <summary>
        /// Blocks the calling thread for up to the timeout, which is at least 1000 ms. It returns
        /// on the first accepted reading; with WaitStable set, a reading is accepted only once the
        /// parser reports it stable.
        /// </summary>
        public static string ReadParsedWeight(DriverData request, LogManagerExt.Logger log)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (string.IsNullOrWhiteSpace(request.Port))
                throw new InvalidOperationException("COM port is required in Port.");

            var opt = BuildOptionsFromRequest(request);
            var settings = BuildSettings(request.Port.Trim(), opt);
            // Validation runs before the OS port check, so a bad baud rate or data-bit count is
            // reported even when the adapter is also missing.
            settings.Validate();

            log.Debug(
                $"Weight capture: {settings.PortName}, {settings.BaudRate} baud, timeout {opt.TimeoutMs} ms",
                null);

            // OS port list first — if the adapter is missing, we fail before any open attempt.
            var osPorts = SerialPort.GetPortNames()
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Port names are compared without regard to case, so "com3" in the request matches
            // "COM3" from the OS.
            if (!osPorts.Any(p => string.Equals(p, settings.PortName, StringComparison.OrdinalIgnoreCase)))
            {
                var listed = osPorts.Length == 0 ? "(none)" : string.Join(", ", osPorts);
                throw new InvalidOperationException(
                    $"{settings.PortName} is not available. Ports Windows shows: {listed}.");
            }

            var rawBuffer = new List<byte>();
            // The deadline is set before the port is opened, so time spent opening counts against
            // the timeout.
            var deadline = DateTime.UtcNow.AddMilliseconds(opt.TimeoutMs);
            SerialPort port = null;
            try
            {
                port = CreatePort(settings);
                try
                {
                    port.Open();
                }
                catch (UnauthorizedAccessException)
                {
                    throw new InvalidOperationException(
                        $"{settings.PortName} is in use by another program. Close that program and try again.");
                }
                catch (System.IO.IOException)
                {
                    throw new InvalidOperationException(
                        $"{settings.PortName} could not be opened. Confirm the adapter is connected.");
                }

                while (DateTime.UtcNow < deadline)
                {
                    DrainPort(port, rawBuffer);
                    // The entire accumulated buffer is reparsed on every pass, so frames split
                    // across reads are still found once their remaining bytes arrive.
                    if (TryAcceptReading(rawBuffer.ToArray(), opt.WaitStable, Parser, out var ok))
                    {
                        var formatted = FormatParsedWeight(ok);
                        log.Debug($"Weight capture success: {formatted}", null);
                        return formatted;
                    }

                    // The 50 ms sleep sets the polling interval; the loop holds no lock and gives
                    // up the thread between drains.
                    Thread.Sleep(50);
                }

                // One last drain and parse after the deadline picks up bytes that arrived during
                // the final sleep.
                DrainPort(port, rawBuffer);

                if (TryAcceptReading(rawBuffer.ToArray(), opt.WaitStable, Parser, out var atEnd))
                {
                    var formatted = FormatParsedWeight(atEnd);
                    log.Debug($"Weight capture success at timeout boundary: {formatted}", null);
                    return formatted;
                }

                if (rawBuffer.Count == 0)
                {
                    // The seconds figure uses integer division, so a 2500 ms timeout is reported
                    // as "2 seconds".
                    throw new InvalidOperationException(
                        $"{settings.PortName} is open, but no bytes arrived within {(opt.TimeoutMs / 1000).ToString(CultureInfo.InvariantCulture)} seconds. Check cable, COM port, and serial format.");
                }

                // The hex and ASCII dump is logged only on this path, where bytes arrived but none
                // formed an accepted reading.
                log.Debug($"Weight capture raw bytes ({rawBuffer.Count}): {ToHexAndAscii(rawBuffer)}", null);

                throw new InvalidOperationException(
                    "Bytes were received, but no valid parsed weight is available. " +
                    WeighbridgeWeightReading.Unparsed().Status);
            }
            finally
            {
                if (port != null)
                {
                    try
                    {
                        // IOException from Close is swallowed so that Dispose in the inner finally
                        // still runs and the original exception, if any, is not replaced.
                        if (port.IsOpen)
                            port.Close();
                    }
                    catch (System.IO.IOException) { }
                    finally
                    {
                        port.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a diagnostic dump with printable ASCII shown as is and every other byte shown as
        /// '.'. For example, bytes 02 20 31 03 give "hex=[02 20 31 03] ascii=[. 1.]".
        /// </summary>
        static string ToHexAndAscii(List<byte> buffer)
        {
            var sb = new StringBuilder();
            var ascii = new StringBuilder();
            foreach (var b in buffer)
            {
                sb.Append(b.ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
                ascii.Append(b >= 32 && b < 127 ? (char)b : '.');
            }

            return "hex=[" + sb.ToString().TrimEnd() + "] ascii=[" + ascii + "]";
        }

        /// <summary>
        /// Moves every byte currently waiting on the port into the buffer and returns without
        /// waiting for more. Timeout and InvalidOperationException are swallowed, so the bytes read
        /// so far stay in the buffer and the caller's loop keeps polling.
        /// </summary>
        static void DrainPort(SerialPort port, List<byte> buffer)
        {
            if (port == null || !port.IsOpen)
                return;

            try
            {
                while (port.BytesToRead > 0)
                {
                    // BytesToRead can grow between the loop check and this read; any extra bytes
                    // are picked up on the next pass of the while loop.
                    var read = new byte[port.BytesToRead];
                    var count = port.Read(read, 0, read.Length);
                    if (count <= 0)
                        break;

                    // Read may return fewer bytes than requested, so the array is cut to count
                    // before appending; without this, zero bytes would be added to the buffer.
                    if (count != read.Length)
                    {
                        var trimmed = new byte[count];
                        Buffer.BlockCopy(read, 0, trimmed, 0, count);
                        read = trimmed;
                    }

                    buffer.AddRange(read);
                }
            }
            catch (TimeoutException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Returns true only when the parser yields a valid reading that has a weight and, if
        /// waitStable is set, IsStable is exactly true. On every false return, reading is the
        /// Unparsed sentinel, except when the parser itself set reading before returning false.
        /// </summary>
        static bool TryAcceptReading(
            byte[] buffer,
            bool waitStable,
            WeighbridgeWeightParser parser,
            out WeighbridgeWeightReading reading)
        {
            reading = WeighbridgeWeightReading.Unparsed();
            if (buffer == null || buffer.Length == 0)
                return false;

            if (!parser.TryParse(buffer, out reading) || !reading.IsValid || !reading.Weight.HasValue)
                return false;

            if (waitStable && reading.IsStable != true)
            {
                // A valid but unstable reading is replaced with the sentinel, so callers never see
                // an unstable weight reported as a failure result.
                reading = WeighbridgeWeightReading.Unparsed();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal separator is always '.', for example 1250.5
        /// with unit "kg" gives "1250.5 kg". When the unit is blank, only the number is returned.
        /// </summary>
        public static string FormatParsedWeight(WeighbridgeWeightReading reading)
        {
            if (reading == null || !reading.IsValid || !reading.Weight.HasValue)
                throw new InvalidOperationException("Cannot format an invalid weight reading.");

            var text = reading.Weight.Value.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(reading.Unit))
                return text + " " + reading.Unit.Trim();

            return text;
        }

        /// <summary>
        /// Precedence is defaults, then JSON Data, then the request's typed fields, so a typed
        /// field overrides the same key in JSON.
        /// </summary>
        static WeighbridgeCaptureOptions BuildOptionsFromRequest(DriverData request)
        {
            var options = ParseOptionsJson(request.Data);
            ApplyRequestFields(request, options);

            // A timeout below 1000 ms, including zero or a negative value, is raised to 1000 ms.
            // This gives at least one second of polling.
            if (options.TimeoutMs < 1000)
                options.TimeoutMs = 1000;

            return options;
        }

        static void ApplyRequestFields(DriverData request, WeighbridgeCaptureOptions options)
        {
            if (request.Baud.HasValue)
                options.Baud = request.Baud.Value;
            if (request.DataBits.HasValue)
                options.DataBits = request.DataBits.Value;
            if (!string.IsNullOrWhiteSpace(request.Parity))
                options.Parity = request.Parity.Trim();
            if (!string.IsNullOrWhiteSpace(request.StopBits))
                options.StopBits = request.StopBits.Trim();
            if (!string.IsNullOrWhiteSpace(request.Handshake))
                options.Handshake = request.Handshake.Trim();
            if (request.Dtr.HasValue)
                options.Dtr = request.Dtr.Value;
            if (request.Rts.HasValue)
                options.Rts = request.Rts.Value;
            if (request.TimeoutMs.HasValue)
                options.TimeoutMs = request.TimeoutMs.Value;
            if (request.WaitStable.HasValue)
                options.WaitStable = request.WaitStable.Value;
        }

        /// <summary>
        /// Data that is empty or does not start with '{' is ignored and the defaults are returned.
        /// Data that starts with '{' but is not valid JSON makes JObject.Parse throw, and the
        /// capture ends there.
        /// </summary>
        static WeighbridgeCaptureOptions ParseOptionsJson(string optionsJson)
        {
            var options = WeighbridgeCaptureOptions.CreateDefaults();
            if (string.IsNullOrWhiteSpace(optionsJson))
                return options;

            optionsJson = optionsJson.Trim();
            if (!optionsJson.StartsWith("{", StringComparison.Ordinal))
                return options;

            var json = JObject.Parse(optionsJson);
            ApplyJsonToken(options, json, "baud", "Baud");
            ApplyJsonToken(options, json, "dataBits", "DataBits");
            ApplyJsonToken(options, json, "parity", "Parity");
            ApplyJsonToken(options, json, "stopBits", "StopBits");
            ApplyJsonToken(options, json, "handshake", "Handshake");
            ApplyJsonToken(options, json, "dtr", "Dtr");
            ApplyJsonToken(options, json, "rts", "Rts");
            ApplyJsonToken(options, json, "timeoutMs", "TimeoutMs");
            ApplyJsonToken(options, json, "waitStable", "WaitStable");

            return options;
        }

        static void ApplyJsonToken(WeighbridgeCaptureOptions options, JObject json, string camelKey, string pascalKey)
        {
            // The camel-case key is checked first, so when both "baud" and "Baud" are present,
            // "baud" wins. A token that cannot convert to the target type makes Value<T> throw.
            var token = json[camelKey] ?? json[pascalKey];
            if (token == null)
                return;

            // The switch uses camelKey as the field selector, so each call site must pass one of
            // these exact camel-case names. Any other name is ignored silently.
            switch (camelKey)
            {
                case "baud":
                    options.Baud = token.Value<int>();
                    break;
                case "dataBits":
                    options.DataBits = token.Value<int>();
                    break;
                case "parity":
                    options.Parity = token.Value<string>();
                    break;
                case "stopBits":
                    options.StopBits = token.Value<string>();
                    break;
                case "handshake":
                    options.Handshake = token.Value<string>();
                    break;
                case "dtr":
                    options.Dtr = token.Value<bool>();
                    break;
                case "rts":
                    options.Rts = token.Value<bool>();
                    break;
                case "timeoutMs":
                    options.TimeoutMs = token.Value<int>();
                    break;
                case "waitStable":
                    options.WaitStable = token.Value<bool>();
                    break;
            }
        }

        static WeighbridgeSerialSettings BuildSettings(string portName, WeighbridgeCaptureOptions options)
        {
            return new WeighbridgeSerialSettings
            {
                PortName = portName,
                BaudRate = options.Baud,
                DataBits = options.DataBits,
                Parity = ParseParity(options.Parity),
                StopBits = ParseStopBits(options.StopBits),
                Handshake = ParseHandshake(options.Handshake),
                DtrEnable = options.Dtr,
                RtsEnable = options.Rts
            };
        }

        /// <summary>
        /// ReadTimeout bounds a blocking Read. DrainPort reads only the bytes already reported by
        /// BytesToRead, so a timeout there is rare and is swallowed. The ASCII Encoding affects
        /// only string-based reads, not the byte reads used here.
        /// </summary>
        static SerialPort CreatePort(WeighbridgeSerialSettings settings)
        {
            return new SerialPort
            {
                PortName = settings.PortName,
                BaudRate = settings.BaudRate,
                DataBits = settings.DataBits,
                Parity = settings.Parity,
                StopBits = settings.StopBits,
                Handshake = settings.Handshake,
                DtrEnable = settings.DtrEnable,
                RtsEnable = settings.RtsEnable,
                ReadTimeout = 500,
                WriteTimeout = 500,
                ReadBufferSize = 8192,
                WriteBufferSize = 2048,
                Encoding = Encoding.ASCII
            };
        }

        /// <summary>
        /// Blank input means Parity.None. Enum.TryParse also accepts numeric strings, including
        /// values outside the enum, and those undefined values are rejected later by Validate.
        /// </summary>
        static Parity ParseParity(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Parity.None;

            if (Enum.TryParse<Parity>(value, ignoreCase: true, out var parity))
                return parity;

            throw new InvalidOperationException("Parity is not valid: " + value);
        }

        static StopBits ParseStopBits(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return StopBits.One;

            // These aliases are matched before Enum.TryParse because "1.5" is not an enum name.
            switch (value.Trim().ToLowerInvariant())
            {
                case "one":
                case "1":
                    return StopBits.One;
                case "onepointfive":
                case "1.5":
                    return StopBits.OnePointFive;
                case "two":
                case "2":
                    return StopBits.Two;
            }

            // StopBits.None is refused here, so a value such as "none" produces this error instead
            // of reaching Validate.
            if (Enum.TryParse<StopBits>(value, ignoreCase: true, out var stopBits) && stopBits != StopBits.None)
                return stopBits;

            throw new InvalidOperationException("Stop bits is not valid: " + value);
        }

        static Handshake ParseHandshake(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Handshake.None;

            // Aliases cover the usual written forms such as "xon/xoff"; other enum names, such as
            // "RequestToSendXOnXOff", fall through to Enum.TryParse.
            switch (value.Trim().ToLowerInvariant())
            {
                case "none":
                    return Handshake.None;
                case "xonxoff":
                case "xon/xoff":
                    return Handshake.XOnXOff;
                case "rts":
                case "requesttosend":
                    return Handshake.RequestToSend;
                case "rtsandxonxoff":
                case "rts and xon/xoff":
                    return Handshake.RequestToSendXOnXOff;
            }

            if (Enum.TryParse<Handshake>(value, ignoreCase: true, out var handshake))
                return handshake;

            throw new InvalidOperationException("Handshake is not valid: " + value);
        }
    }
}
