/*
 * Pairs a service kind with the location where it is offered.
 */
#region Using directives


#endregion

namespace DORLERIA.Publications.Data;

public class ServiceDescriptor
{
	public string ServiceKind;

	public string Location;
}
