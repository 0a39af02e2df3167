/*
 * Contract for service lookup keyed by both a qualifier object and an interface type.
 */
using DORLERIA.Configuration;
using DORLERIA.Serialization;
using System;

namespace DORLERIA.Interfaces
{
	public interface IInterchangeContext
	{
		object GetService(object qualifier, Type itf);
	}
}
