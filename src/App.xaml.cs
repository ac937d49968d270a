using System.Windows;

namespace AdbStudio;

public partial class App : Application
{
}
