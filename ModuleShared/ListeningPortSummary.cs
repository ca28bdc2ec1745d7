/*
 * Extends a port summary with a listening flag; FromPortSummary copies protocol, port, name,
 * delayed-open and required values and always starts with Listening false.
 */
namespace ModuleShared
{
    public class ListeningPortSummary : PortSummary
    {
        public bool Listening { get; set; }



        public static ListeningPortSummary FromPortSummary(PortSummary portSummary)
        {
            return new ListeningPortSummary() { 
                Protocol = portSummary.Protocol, 
                Port = portSummary.Port, 
                Name = portSummary.Name, 
                Listening = false, 
                IsDelayedOpen = portSummary.IsDelayedOpen, 
                Required = portSummary.Required 
            };
        }
    }
}
