/*
 * Declares a contract that takes an array of file paths and returns an array.
 */
using System.IO.Compression;

namespace Com.Lego.Flipper.Windows.Projects
{
    internal interface IProjectFileFilter
    {
        string[] Apply(string[] paths);
    }
}
