/*
 * File open options that default to opening an existing file for reading only.
 */
using System.IO;

namespace DORLERIA.Collections.Data
{
    public class FileOpenParameters
    {
        public FileMode Mode = FileMode.Open;
        
        public FileAccess Access = FileAccess.Read;

        public FileOpenParameters()
        { 
        
        }
    }
}
