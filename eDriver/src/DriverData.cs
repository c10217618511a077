namespace eDriver
{
    /// <summary>
    /// The one message a browser sends to eDriver. PrintType picks the job; the nullable serial
    /// fields are set only when the request carries them.
    /// </summary>
    public class DriverData
    {
        public string DocumentName { get; set; }
        public string PrintType { get; set; }
        public string Data { get; set; }
        public string Port { get; set; }
        public int WithDigitalSign { get; set; }
        public string CertificateName { get; set; }
        public string CompanyName { get; set; }
        public string Location { get; set; }
        public string SignType { get; set; }
        public string AccessCode { get; set; }

        public int? Baud { get; set; }
        public int? DataBits { get; set; }
        public string Parity { get; set; }
        public string StopBits { get; set; }
        public string Handshake { get; set; }
        public bool? Dtr { get; set; }
        public bool? Rts { get; set; }
        public int? TimeoutMs { get; set; }
        public bool? WaitStable { get; set; }
    }
}
