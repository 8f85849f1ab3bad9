/*
 * Wraps one raw setting value for GetCurrentSettings.
 */
namespace Com.Lego.Flipper.Windows.Configuration.Types
{
    public class UserSetting
    {
        public object Value { get; set; }
    }
}
