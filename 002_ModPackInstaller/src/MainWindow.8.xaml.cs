using System.Windows;
using ModPackInstaller.Services;

namespace ModPackInstaller
{
    public partial class MainWindow : Window
    {
        // DTO for joined metadata + root path
        private sealed record ModMetadataWithRoot(PackageMetadata Metadata, string Root);
    }
}
