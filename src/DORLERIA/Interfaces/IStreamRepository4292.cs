/*
 * Extends a stream repository with a batch Head call that takes stream keys and returns byte
 * arrays.
 */
using System.Collections.Generic;

namespace DORLERIA.Interfaces
{
	public interface IStreamRepository4292 : IStreamRepository, IRepository
	{
		IEnumerable<byte[]> Head(IEnumerable<byte[]> streamkeys);
	}
}
