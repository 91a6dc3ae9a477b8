using System.Windows;
using ModPackInstaller.Services;

namespace ModPackInstaller
{
    public partial class MainWindow : Window
    {
        // DTO for joined metadata + root path
        private sealed record ClientPackageState(PackageMetadata Metadata, string Root);
    }
}
