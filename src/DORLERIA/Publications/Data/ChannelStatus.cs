/*
 * Declares a status type with no members, so an instance carries no data.
 */
#region Using directives


#endregion

namespace DORLERIA.Publications.Data;

public class ChannelStatus
{
}
