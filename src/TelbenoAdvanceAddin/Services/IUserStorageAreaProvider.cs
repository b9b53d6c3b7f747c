/*
 * Describes user storage that fetches notes by ID and stores pins, together with the pin data and
 * the pin-added event arguments.
 */
using System;

namespace Telbeno.Lmo.Services
{
    public interface IUserStorageAreaProvider
    {
        event EventHandler<PinAddedEventArgs> ItemPinned;
        string GetNote(Guid id);
        void AddPin(Pin pin);
    }

    public class Pin
    {
        public Guid Id, ParentEventId;
        public string DocumentId, Note;
    }

    public class PinAddedEventArgs : EventArgs
    {
        public Pin Pin;
    }
}
