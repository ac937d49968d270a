namespace AdbStudio.Models
{
    // The licence fields that the signature covers
    public class LicensePayload
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string Edition { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public string IssuedAt { get; set; } = string.Empty;
        public string ExpiresAt { get; set; } = string.Empty;
    }

    public class SignedLicenseReceipt
    {
        public LicensePayload? Payload { get; set; }
        public string Signature { get; set; } = string.Empty;
    }

    // Answer of GET /api/updates/latest
    public class UpdateCheckResponse
    {
        public string LatestVersion { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string PublishedAt { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
    }
}
