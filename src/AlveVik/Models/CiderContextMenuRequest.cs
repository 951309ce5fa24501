/*
 * Plain data for a menu request: a position (x, y) and an array of items, where each item can nest
 * further items through its children array, forming a tree.
 */
namespace AlveVik.Models
{
    public class CiderContextMenuRequest
    {
        public int x;
        public int y;
        public CiderContextMenuItem[] items;
    }

    public class CiderContextMenuItem
    {
        public string type;
        public string label;
        public bool enabled;
        public string toolTip;
        public string icon;
        public string actionId;
        public CiderContextMenuItem[] children;
    }
}
