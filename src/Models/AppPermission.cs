using System.ComponentModel;

namespace AdbStudio.Models
{
    public class AppPermission : INotifyPropertyChanged
    {
        private bool _isGranted;

        public string Name { get; set; } = string.Empty;

        public bool IsGranted
        {
            get => _isGranted;
            set { _isGranted = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGranted))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
