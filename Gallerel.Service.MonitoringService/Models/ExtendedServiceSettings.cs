namespace Gallerel.Service.MonitoringService.Models
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using IBSS.Libraries.Plugins.Core.Alarms.Interfaces;
    using IBSS.Libraries.Plugins.Core.CustomFieldPlugin.Interfaces;
    using IBSS.Libraries.Service.Models;
    using IBSS.Libraries.Service.WorkItems;

    /// <summary>
    /// ExtendedServiceSettings
    /// </summary>
    /// <seealso cref="IBSS.Libraries.Service.Models.ServiceSettings" />
    public class ExtendedServiceSettings : ServiceSettings
    {
        /// <summary>
        /// Gets or sets the work item controller.
        /// </summary>
        /// <value>
        /// The work item controller.
        /// </value>
        public WorkItemController WorkItemController { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to [in maintenance mode].
        /// </summary>
        /// <value>
        /// <c>true</c> if [in maintenance mode]; otherwise, <c>false</c>.
        /// </value>
        public bool InMaintenanceMode { get; set; }

        /// <summary>
        /// Gets or sets the alarm plugins.
        /// </summary>
        /// <value>
        /// The alarm plugins.
        /// </value>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesMustBeReadOnly", Justification = "Need to have a setter here.")]
        public List<IAlarmPluginBase> AlarmPlugins { get; set; }

        /// <summary>
        /// Gets or sets the custom field plugins.
        /// </summary>
        /// <value>
        /// The custom field plugins.
        /// </value>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesMustBeReadOnly", Justification = "Need to have a setter here.")]
        public List<ICustomFieldPluginBase> CustomFieldPlugins { get; set; }
    }
}
