/*
 * Queues event dictionaries in one shared logger, then posts each one form-encoded to the server's
 * storage/events path.
 */
using System;
using System.Collections.Generic;
using Telbeno.Lmo.Services;

namespace Telbeno.Lmo.Logger
{
    public class LmoEventArguments : Dictionary<string, string>
    {
    }

    public class LmoEventLogger
    {
        public static LmoEventLogger Current { get; } = new LmoEventLogger();
        readonly List<LmoEventArguments> events = new List<LmoEventArguments>();

        public LmoEventArguments PreparePinEventArguments(Pin pin, string documentId) => new LmoEventArguments { { "name", "Pin" }, { "document", documentId } };

        public void InsertEvent(Guid id, Guid parentId, LmoEventArguments arguments)
        {
            // Writes id and parent into the caller's own dictionary, which is then queued as it
            // is.
            arguments["id"] = id.ToString();
            arguments["parent"] = parentId.ToString();
            events.Add(arguments);
        }

        public static void InsertEventsToUserStorage()
        {
            // An event is removed only after its request returns, so a failure throws and leaves
            // it and the later events queued for the next flush.
            for (; Current.events.Count > 0; Current.events.RemoveAt(0))
            {
                ServiceClient.Current.Request("storage/events", ServiceClient.Encode(Current.events[0]));
            }
        }
    }
}
