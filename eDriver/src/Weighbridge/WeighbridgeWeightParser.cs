/*
 * Extracts a weight from raw indicator bytes. It looks for frames made of STX, a space, six ASCII
 * digits and ETX, and reads the last complete frame as the weight. The decimal places, the
 * stable-frame count and the unit are read from appSettings on every call, falling back to 0, 3
 * and "kg". A reading is stable when its last N frames are identical.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;

namespace eDriver.Weighbridge
{
    public sealed class WeighbridgeWeightParser
    {
        private const byte Stx = 0x02;
        private const byte Space = 0x20;
        private const byte Etx = 0x03;
        private const int DigitCount = 6;

        /// <summary>
        /// Returns false, leaving reading as the Unparsed sentinel, when there are no bytes or no
        /// complete frame. Otherwise it returns a valid reading, even when that reading is not
        /// stable.
        /// </summary>
        public bool TryParse(byte[] data, out WeighbridgeWeightReading reading)
        {
            reading = WeighbridgeWeightReading.Unparsed();

            if (data == null || data.Length == 0)
                return false;

            var digitFrames = ExtractDigitFrames(data);
            if (digitFrames.Count == 0)
                return false;

            var latest = digitFrames[digitFrames.Count - 1];
            if (!decimal.TryParse(latest, NumberStyles.None, CultureInfo.InvariantCulture, out var rawValue))
                return false;

            var decimalPlaces = GetAppSettingInt("Weighbridge.DecimalPlaces", 0);
            // The raw integer is scaled by 10^decimalPlaces, for example frame digits "012505"
            // with DecimalPlaces 1 give 12505 / 10 = 1250.5.
            var divisor = (decimal)Math.Pow(10, decimalPlaces);
            var weight = rawValue / divisor;

            var stableFrameCount = GetAppSettingInt("Weighbridge.StableFrameCount", 3);
            var isStable = IsStable(digitFrames, stableFrameCount);

            reading = new WeighbridgeWeightReading
            {
                Weight = weight,
                Unit = GetAppSettingString("Weighbridge.Unit", "kg"),
                IsValid = true,
                IsStable = isStable,
                Status = "Parsed."
            };

            return true;
        }

        /// <summary>
        /// Takes the last stableFrameCount frames and requires each one to equal the newest,
        /// compared ordinally. For example, frames 001200, 001250, 001250, 001250 with a count of 3
        /// are stable, but with a count of 4 they are not. A count below 1 is raised to 1, so a
        /// single frame is then always stable.
        /// </summary>
        static bool IsStable(List<string> frames, int stableFrameCount)
        {
            if (stableFrameCount < 1)
                stableFrameCount = 1;

            if (frames.Count < stableFrameCount)
                return false;

            var last = frames[frames.Count - 1];
            for (var i = frames.Count - stableFrameCount; i < frames.Count; i++)
            {
                if (!string.Equals(frames[i], last, StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Scans byte by byte. On any mismatch it moves forward only one byte, so an STX found
        /// inside a broken frame can still start a valid one. After a full 9-byte frame it jumps
        /// past the frame, so frames never overlap.
        /// </summary>
        static List<string> ExtractDigitFrames(byte[] data)
        {
            var frames = new List<string>();
            var i = 0;

            while (i < data.Length)
            {
                if (data[i] != Stx)
                {
                    i++;
                    continue;
                }

                const int minFrameLength = 1 + 1 + DigitCount + 1;
                // The length check guards the indexed reads below; an incomplete frame at the end
                // of the buffer is skipped until more bytes arrive.
                if (i + minFrameLength > data.Length || data[i + 1] != Space)
                {
                    i++;
                    continue;
                }

                var digits = new char[DigitCount];
                var allDigits = true;
                for (var d = 0; d < DigitCount; d++)
                {
                    var value = data[i + 2 + d];
                    if (value < (byte)'0' || value > (byte)'9')
                    {
                        allDigits = false;
                        break;
                    }

                    digits[d] = (char)value;
                }

                if (!allDigits || data[i + 2 + DigitCount] != Etx)
                {
                    i++;
                    continue;
                }

                frames.Add(new string(digits));
                i += minFrameLength;
            }

            return frames;
        }

        static string GetAppSettingString(string key, string defaultValue)
        {
            var raw = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(raw) ? defaultValue : raw.Trim();
        }

        /// <summary>
        /// A missing or non-integer setting falls back to the default; a negative value is used as
        /// given.
        /// </summary>
        static int GetAppSettingInt(string key, int defaultValue)
        {
            var raw = ConfigurationManager.AppSettings[key];
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : defaultValue;
        }
    }
}
