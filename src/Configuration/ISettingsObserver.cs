/*
 * Callback interface that ISettingsService.AddObserver takes.
 */
namespace Com.Lego.Flipper.Windows.Configuration
{
    internal interface ISettingsObserver
    {
        void SettingsChanged();
    }
}
