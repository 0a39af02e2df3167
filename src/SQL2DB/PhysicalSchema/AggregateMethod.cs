/*
 * Aggregate methods by declaration order: Undefined is 0, Minimum is 1 and Maximum is 2.
 */
using Common;

namespace SQL2DB.PhysicalSchema
{
	internal enum AggregateMethod
	{
		Undefined,
		Minimum,
		Maximum
	}
}
