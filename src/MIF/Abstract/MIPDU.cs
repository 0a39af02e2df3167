/*
 * An empty abstract base for MI data units; MIStatus derives from it.
 */
using Common;
using MIF.Data;

namespace MIF.Abstract
{
    public abstract class MIPDU
    {
    }
}
