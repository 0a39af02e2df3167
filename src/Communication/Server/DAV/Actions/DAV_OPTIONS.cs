/*
 * Answers OPTIONS by advertising DAV compliance classes 1 and 2 and by listing the supported
 * methods, comma-separated, in the Allow header.
 */
using Common;
using Communication.Interfaces;
using Communication.Server.DAV.Factory;

namespace Communication.Server.DAV.Actions
{
    // [DAVContext.Execute]
    internal class DAV_OPTIONS : DAVAction
    {
        public DAV_OPTIONS(DAVContext davc) : base(davc) {}

        public override void Execute()
        {
            Response.Headers.Add("DAV","1,2");
            Response.Headers.Add("Allow",DAVActionSelector.GetSupportedActions().ToSeparatorList(","));
        }
    }
}
