/*
 * Cursor release that points back to its ICursorAllocate through Open.
 */
using SQL2DB.Op;

namespace SQL2DB.Op
{
    public interface ICursorRelease
    {
        public ICursorAllocate Open
        {
            get;
        }
    }
}
