namespace AdbStudio.Models
{
    // What the Root Advisor shows for one device
    public class DeviceRootProfile
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string DeviceCodename { get; set; } = string.Empty;
        public string BuildId { get; set; } = string.Empty;
        public string AndroidVersion { get; set; } = string.Empty;
        public string SdkVersion { get; set; } = string.Empty;
        public string SecurityPatch { get; set; } = string.Empty;
        public string KernelVersion { get; set; } = string.Empty;
        public string BootloaderLockState { get; set; } = string.Empty;
        public string OemUnlockAllowed { get; set; } = string.Empty;
        public string RecommendedTargetImage { get; set; } = string.Empty;
        public string ExistingRootStatus { get; set; } = string.Empty;
        public string DetailedGuideText { get; set; } = string.Empty;
        public string XdaSearchUrl { get; set; } = string.Empty;
        public string MagiskGuideSearchUrl { get; set; } = string.Empty;
        public string FirmwareSearchUrl { get; set; } = string.Empty;
        public string TwrpSearchUrl { get; set; } = string.Empty;
    }
}
