/*
 * Reads and writes the whole settings map as string keys to untyped values.
 */
using Com.Lego.Flipper.Windows.Configuration.Types;
using System.Collections.Generic;

namespace Com.Lego.Flipper.Windows.Configuration
{
    internal interface ISettingsSerializer
    {
        Dictionary<string, object> Load();
        void Save(Dictionary<string, object> settings);
    }
}
