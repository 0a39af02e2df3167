/*
 * Groups a list of user-and-privilege entries into one access control set.
 */
using System.Collections.Generic;

namespace DRATAVEL
{
    namespace Data
    {
        public class AttachmentAccessControl
        {
            public List<AccessControlEntry> Entries; 
        }
    }
}
