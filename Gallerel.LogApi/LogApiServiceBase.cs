/*
 * Answers the base service contract for the log host, where IsAlive reports true and Information
 * describes the running service as a single-item collection. Information reads the file and
 * product versions of the assembly that contains LogApiServiceBase. It also collects machine name,
 * site, application pool, virtual path and installation path from the process environment and the
 * ASP.NET hosting environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using IBSS.Libraries.Common;
using IBSS.Libraries.Contracts.ServiceContracts;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;
using IBSS.Libraries.Models.Generic.Artifacts;
using System.Reflection;
using System.ServiceModel;
using System.Web.Hosting;

namespace Gallerel.LogApi
{
    public class LogApiServiceBase : IBaseContract
    {
        public ApiCollection Information()
        {
            var info = new Information();
            // FileVersion becomes both the artifact version and the collection version, while
            // ProductVersion is reported separately as BuildInformation.
            var dllVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly
                .GetAssembly(typeof(LogApiServiceBase)).Location);
            string version = dllVersionInfo.FileVersion;

            var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            var sitePath = Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));

            var directory = Directory.GetParent(sitePath);
            // OperationContext.Current is null outside a WCF operation, so Information has to be
            // reached through a service request.
            var currentOperationContext = OperationContext.Current.RequestContext.RequestMessage;

            info.Type = ArtifactType.Service;
            info.Version = version;
            // APP_POOL_ID is read from the process environment block; when that variable is
            // absent, its entry holds null.
            info.Properties = new Dictionary<string, string>
            {
                { "MachineName", Environment.MachineName },
                { "InstallationPath", Path.GetDirectoryName(HostingEnvironment.ApplicationHost.GetPhysicalPath()) },
                { "Site", HostingEnvironment.ApplicationHost.GetSiteName() },
                {
                    "ApplicationPool",
                    Environment.GetEnvironmentVariable("APP_POOL_ID", EnvironmentVariableTarget.Process)
                },
                { "VirtualPath", HostingEnvironment.ApplicationHost.GetVirtualPath() },
                { "BuildInformation", dllVersionInfo.ProductVersion }
            };

            // The Information object is the sole item's Data, wrapped in a Collection and then an
            // ApiCollection.
            var collection = new Collection
            {
                Version = version,
                Items = new List<Item> { new Item { Data = info } }
            };

            return new ApiCollection
            {
                Collection = collection
            };
        }

        public ApiCollection Actions(string filter = "")
        {
            throw new NotImplementedException();
        }

        public ApiCollection Configuration()
        {
            throw new NotImplementedException();
        }

        public ApiCollection SaveConfiguration(string configuration)
        {
            throw new NotImplementedException();
        }

        public bool IsAlive()
        {
            // Any call that reaches this method gets true, so it shows only that the host is
            // answering.
            return true;
        }

        public ApiCollection DiagnosticsSearch(int page = 1, int numberOfItems = 25, int level = -1,
            string fromDate = "",
            string toDate = "", string filter = "")
        {
            throw new NotImplementedException();
        }

        public ApiCollection DiagnosticsDownload()
        {
            throw new NotImplementedException();
        }
    }
}
