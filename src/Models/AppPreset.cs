using System.Collections.Generic;

namespace AdbStudio.Models
{
    // A saved debloat preset: a named list of package names
    public class AppPreset
    {
        public string Name { get; set; } = string.Empty;
        public List<string> Packages { get; set; } = new();
    }
}
