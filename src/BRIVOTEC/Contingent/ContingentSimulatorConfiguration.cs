/*
 * Carries simulator settings as five public fields, four strings and a NameValueCollection of
 * parameters, with no logic or defaults.
 */
using System;
using System.Collections.Specialized;

namespace BRIVOTEC.Contingent
{
    public class ContingentSimulatorConfiguration
    {
        public String WorkingDirectory;
        public String Executable;
        public String RuntimeTypeReference;
        public String Arguments;
        public NameValueCollection Parameters;
    }
}
