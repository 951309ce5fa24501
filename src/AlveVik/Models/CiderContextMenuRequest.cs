namespace AlveVik.Models
{
    public class CiderContextMenuRequest
    {
        public int x;
        public int y;
        public CiderContextMenuItem[] items;
    }
}
