/*
 * Holds the serial settings for one weighbridge read and fills them from appSettings keys prefixed
 * Weighbridge. Any key that is missing, blank or unparsable falls back to a built-in default.
 * CreateDefaults reads the configuration afresh on every call.
 */
using System.Configuration;
using System.Globalization;

namespace eDriver.Weighbridge
{
    public sealed class WeighbridgeCaptureOptions
    {
        public int Baud { get; set; }
        public int DataBits { get; set; }
        public string Parity { get; set; }
        public string StopBits { get; set; }
        public string Handshake { get; set; }
        public bool Dtr { get; set; }
        public bool Rts { get; set; }
        public int TimeoutMs { get; set; }
        public bool WaitStable { get; set; }

        public static WeighbridgeCaptureOptions CreateDefaults()
        {
            WeighbridgeCaptureOptions defaults = new WeighbridgeCaptureOptions();
            // Baud and data bits fall back to WeighbridgeSerialSettings constants, and the timeout
            // falls back to 15000 ms.
            defaults.Baud = GetAppSettingInt("Weighbridge.Baud", WeighbridgeSerialSettings.DefaultBaudRate);
            defaults.DataBits = GetAppSettingInt("Weighbridge.DataBits", WeighbridgeSerialSettings.DefaultDataBits);
            defaults.Parity = GetAppSettingString("Weighbridge.Parity", "None");
            defaults.StopBits = GetAppSettingString("Weighbridge.StopBits", "One");
            defaults.Handshake = GetAppSettingString("Weighbridge.Handshake", "None");
            defaults.Dtr = GetAppSettingBool("Weighbridge.Dtr", false);
            defaults.Rts = GetAppSettingBool("Weighbridge.Rts", false);
            defaults.TimeoutMs = GetAppSettingInt("Weighbridge.TimeoutMs", 15000);
            defaults.WaitStable = GetAppSettingBool("Weighbridge.WaitStable", true);
            return defaults;
        }

        private static string GetAppSettingString(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            // Blank or whitespace-only values fall back to the default; other values are trimmed,
            // so " Even " gives "Even".
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        private static int GetAppSettingInt(string key, int defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            int parsed;
            // Parsed with invariant culture, allowing surrounding whitespace and a sign: "9600"
            // gives 9600, while "9,600", "abc" or a missing key give the default.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
            return defaultValue;
        }

        private static bool GetAppSettingBool(string key, bool defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            bool parsed;
            // bool.TryParse accepts True or False in any case, while "1", "yes" or a missing key
            // give the default.
            if (bool.TryParse(value, out parsed)) return parsed;
            return defaultValue;
        }
    }
}
