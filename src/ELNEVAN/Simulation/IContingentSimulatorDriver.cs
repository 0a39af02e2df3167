/*
 * Drives a simulator for a named contingent: it takes parameters as name-value pairs, lists
 * endpoints, and starts and stops asynchronously.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace ELNEVAN.Simulation {
	public interface IContingentSimulatorDriver {

		string ContingentName { get; set; }

		IList<object> EndPoints { get; }

		void SetParameters(NameValueCollection parameters);

		Task Start();

		Task Stop();
	}
}
