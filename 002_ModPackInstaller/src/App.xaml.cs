using System.Windows;

namespace ModPackInstaller
{
    public partial class App : Application
    {
    }
}
