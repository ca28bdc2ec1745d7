namespace PluginHost
{
    public static class LicenceCommands
    {
        public static Task<int> RunAsync(List<string> args, IDictionary<string, string> options)
        {
            Console.Error.WriteLine("The licensing client is not part of this build yet.");
            return Task.FromResult(2);
        }
    }
}
