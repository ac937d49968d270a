using System.ComponentModel;

namespace AdbStudio.Models
{
    public class AppPackage : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isEnabled = true;

        public string PackageName { get; set; } = string.Empty;
        public string ApkPath { get; set; } = string.Empty;
        public bool IsSystem { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled))); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
