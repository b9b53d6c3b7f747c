/*
 * Queues a sign-in event with a fresh ID and no parent, then sends every queued event to user
 * storage.
 */
using System;
using Telbeno.Lmo.Logger;

namespace Telbeno.Lmo.EventsManager
{
    public static class InstrumentationEventSink
    {
        public static void InstrumentSuccessfulSignIn()
        {
            LmoEventLogger.Current.InsertEvent(Guid.NewGuid(), Guid.Empty, new LmoEventArguments { { "name", "SignIn" } });
            LmoEventLogger.InsertEventsToUserStorage();
        }
    }
}
