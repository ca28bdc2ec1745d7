// Stand-in for the web server that hosts the Gallerel log services: self-hosts the WCF services of
// Gallerel.LogApi (their endpoints and bindings come from App.config) under one base address on
// 127.0.0.1, and the REST log API of Gallerel.LogApiHost on a second port. The ports are the
// appSettings "Port" and "ApiPort", or the environment variables WEBHOST_PORT and WEBAPI_PORT.
//   mono WebHost.exe            (stops on Enter, or when standard input closes)
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.Threading;

namespace WebHost
{
    public static class Program
    {
        public static readonly Type[] Services =
        {
            typeof(Gallerel.LogApi.LogApiService),
            typeof(Gallerel.LogApi.LogApiServiceSecure),
            typeof(Gallerel.LogApi.LogApiServiceOneWay),
            typeof(Gallerel.LogApi.LogApiServiceSessionful),
            typeof(Gallerel.LogApi.LogApiServiceBase),
        };

        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            var port = Environment.GetEnvironmentVariable("WEBHOST_PORT") ?? ConfigurationManager.AppSettings["Port"] ?? "8733";
            var baseAddress = $"http://127.0.0.1:{port}/";

            var hosts = new List<ServiceHost>();
            foreach (var service in Services)
            {
                var host = new ServiceHost(service, new Uri(baseAddress + service.Name));
                host.Open();
                hosts.Add(host);
                foreach (var endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine($"{service.Name}: {endpoint.Address.Uri} ({endpoint.Binding.Name}, {endpoint.Contract.Name})");
                }
            }

            var apiPort = Environment.GetEnvironmentVariable("WEBAPI_PORT") ?? ConfigurationManager.AppSettings["ApiPort"] ?? "8735";
            var api = new ApiListener($"http://127.0.0.1:{apiPort}/");
            api.Start();
            Console.WriteLine($"REST log API: http://127.0.0.1:{apiPort}/api/ and /swagger/docs/v1");

            Console.WriteLine($"WebHost listening on {baseAddress}");
            if (Console.In.ReadLine() == null)
            {
                // No console: keep serving until the process is stopped.
                Thread.Sleep(Timeout.Infinite);
            }

            api.Dispose();
            hosts.ForEach(h => h.Close());
            return 0;
        }
    }
}
