/*
 * Holds the result of one parse. Unparsed() supplies the failure sentinel: no weight, not valid,
 * and IsStable null, meaning stability is unknown. Callers check IsValid and Weight before using
 * the reading.
 */
namespace eDriver.Weighbridge
{
    public sealed class WeighbridgeWeightReading
    {
        public decimal? Weight { get; set; }

        public string Unit { get; set; }

        public bool IsValid { get; set; }

        public bool? IsStable { get; set; }

        public string Status { get; set; }

        public static WeighbridgeWeightReading Unparsed()
        {
            return new WeighbridgeWeightReading
            {
                Weight = null,
                Unit = null,
                IsValid = false,
                IsStable = null,
                Status = "Protocol has not been verified from real indicator output."
            };
        }
    }
}
