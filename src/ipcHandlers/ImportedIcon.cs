/*
 * Plain holder that pairs an icon's name with its data string.
 */
namespace ipcHandlers
{
    internal class ImportedIcon
    {
        public string name;
        public string data;
    }
}
