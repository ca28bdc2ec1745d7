// The panel's use of its licensing client (ActivationService): checks the licence file and talks
// to the licensing server, which LICENCE_SERVER_URI may point at.
using System.Security.Cryptography;
using CaldaNix.LicencingClient;
using Newtonsoft.Json;

namespace PluginHost
{
    public static class LicenceCommands
    {
        /// <summary>
        /// The panel verifies licence files with its maker's public key, which is not part of this
        /// code; this stand-in holds a public key whose private half nobody has, so no licence
        /// file verifies.
        /// </summary>
        public static byte[] PanelPublicKey()
        {
            using var rsa = new RSACryptoServiceProvider(2048);
            return rsa.ExportCspBlob(false);
        }

        public static async Task<int> RunAsync(List<string> args, IDictionary<string, string> options)
        {
            var client = new Licencing(PanelPublicKey(), null, m => Console.Error.WriteLine($"[licence] {m}"));
            if (options.TryGetValue("licence-file", out var file))
            {
                client.LicenceFile = file;
            }
            var port = options.TryGetValue("port", out var p) ? int.Parse(p) : 8080;

            object result;
            try
            {
                switch (args.FirstOrDefault())
                {
                    case "state":
                        var state = client.CheckActivationState(out var hash);
                        result = new { State = state.ToString(), MachineHash = hash, client.Info };
                        break;
                    case "hash":
                        result = client.GetPreferredMachineHash();
                        break;
                    case "activate" when args.Count == 2:
                        result = (await client.PerformActivation(args[1], port)).ToString();
                        break;
                    case "refresh":
                        client.CheckActivationState(out _);
                        result = (await client.RefreshActivation(port)).ToString();
                        break;
                    case "requery":
                        client.CheckActivationState(out _);
                        result = await client.Requery(port);
                        break;
                    case "info" when args.Count == 2:
                        result = await client.GetLicenceInfo(args[1]);
                        break;
                    case "info" when args.Count > 2:
                        result = await client.GetLicenceInfos(args.Skip(1));
                        break;
                    default:
                        Console.Error.WriteLine("usage: PluginHost [--licence-file=F] [--port=N] licence <state|hash|activate KEY|refresh|requery|info KEY...>");
                        return 2;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"error: {ex.GetType().Name}: {ex.Message}");
                return 1;
            }

            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            return 0;
        }
    }
}
