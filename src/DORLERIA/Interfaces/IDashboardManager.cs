/*
 * Declares dashboard reporting of item usage and reading of item status, with optional parameters.
 */
using DORLERIA.Dashboard;
using DORLERIA.Repositories;
using System.Threading.Tasks;

namespace DORLERIA.Interfaces {
  public interface IDashboardManager {
    Task ReportItemUsage(ItemUsageReport report);
    Task<DashboardItemStatus[]> Read(DashboardReadParameters parameters = null);
  }
}
