namespace AdbStudio.Models
{
    // One entry of a device folder listing
    public class RemoteFileItem
    {
        public string Name { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public string FullPath { get; set; } = string.Empty;
    }
}
