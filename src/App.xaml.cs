using System.Windows;

namespace DeviceManager.WPF
{
    public partial class App : Application
    {
    }
}
