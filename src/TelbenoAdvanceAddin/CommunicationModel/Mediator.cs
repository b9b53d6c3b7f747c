/*
 * Routes named method calls to callbacks registered under pipe names, either to all of them or
 * only to the research browser's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telbeno.Lmo.CommunicationModel
{
    public class Mediator
    {
        public const string ResearchBrowserPipeName = "ResearchBrowser";
        public static Mediator Current { get; } = new Mediator();
        readonly Dictionary<string, Action<string, object>> clients = new Dictionary<string, Action<string, object>>();

        /// <summary>
        /// Registering a name again replaces its callback instead of adding a second.
        /// </summary>
        public void RegisterServiceProvider(string pipeName, Action<string, object> client) => clients[pipeName] = client;

        public void UnregisterServiceProvider(string pipeName) => clients.Remove(pipeName);

        /// <summary>
        /// The callbacks are copied first, so one that registers or unregisters during the
        /// broadcast does not break the enumeration.
        /// </summary>
        public void Broadcast(string method, object arg) => clients.Values.ToList().ForEach(client => client(method, arg));

        public void SendMessageToResearchBrowser(string method, object args = null)
        {
            // When no research browser is registered, nothing is sent.
            if (clients.TryGetValue(ResearchBrowserPipeName, out Action<string, object> client))
            {
                client(method, args);
            }
        }
    }
}
