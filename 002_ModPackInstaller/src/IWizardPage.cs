/*
 * Two hooks a wizard page implements, each receiving the main window.
 */
using ModPackInstaller;

namespace ModPackInstaller
{
    public interface IWizardPage
    {
        void OnAttached(MainWindow w);
        void OnNext(MainWindow w);
    }
}
