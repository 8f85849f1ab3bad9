/*
 * Copies prepacked content; both flags default to false.
 */
namespace Com.Lego.Flipper.Windows.Content
{
    internal interface IPrepackedContentSynchronizer
    {
        public void CopyPrepackedContent(bool overwrite = false, bool deleteCurrentContent = false);
    }
}
