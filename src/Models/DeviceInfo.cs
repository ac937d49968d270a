namespace AdbStudio.Models
{
    // One line of 'adb devices -l'
    public class DeviceInfo
    {
        public string Serial { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
    }
}
