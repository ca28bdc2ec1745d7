/*
 * A named work item that keeps the settings passed by reference and hands the interval, user and
 * settings to its CoreServiceWorkItem base.
 */
using IBSS.Libraries.CoreServices;
using IBSS.Libraries.Service.Contracts;

namespace Gallerel.Service.LoggingService.WorkItems
{
    public class StatisticsWorkerItem : CoreServiceWorkItem
    {
        private IServiceSettings _settings;

        public StatisticsWorkerItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            _settings = settings;

            WorkItemName = "StatisticsWorkerItem";
        }

        protected override void Run()
        {
        }
    }
}
