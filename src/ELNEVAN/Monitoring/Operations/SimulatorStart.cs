/*
 * Opens the named contingent through the singleton manager and awaits its simulator's Start, so
 * the operation ends when that task does. A contingent without a simulator throws
 * NotSupportedException, which OperationComplete reports as an error item.
 */
using System.Threading.Tasks;

using ELNEVAN.Configuration;


using ELNEVAN.Monitoring.Abstract;
using ELNEVAN.Monitoring.Data;

using BRIVOTEC.Contingent;

using Common;

namespace ELNEVAN.Monitoring.Operations
{
    /// <summary>
    /// Start an embedded contingent simulation.
    /// </summary>
    internal class SimulatorStart :
        ViewerOperation
    {
        protected override async Task Run()
        {
            var entry = ELNEVANContingentManager.Instance.OpenContingent(Request!.ContingentName);
            var simulator = await entry.GetSimulatorAsync();
            if (simulator != null)
                await simulator.Start();
            else throw new System.NotSupportedException($"E4778-15: CUBE contingent " +
                $"{entry.ContingentName.Quote()} does not support simulation.");
        }
    }
}
