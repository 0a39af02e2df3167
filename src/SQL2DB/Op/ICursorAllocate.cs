/*
 * Cursor allocation with settable Slot and StackIndex integers.
 */
namespace SQL2DB.Op
{
    public interface ICursorAllocate
    {
        public int Slot
        {
            get;
            set;
        }

        public int StackIndex
        {
            get;
            set;
        }
    }
}
