using System;
using System.Threading.Tasks;


namespace DRATAVEL.Jobs
{
	/// <summary>
	/// Object that executes a tasks, typically long running, according to a schedule
	/// </summary>
	public interface ICUBE4453Job
	{
		/// <summary>
		/// The returned task may run long; the job context is passed on each run.
		/// </summary>
		Task Execute(JobContext jc);
	}
}
