/*
 * Stores user data through the shared service client: notes are fetched by GET from
 * storage/notes/{id}, and pins are posted to storage/pins.
 */
using System;
using System.Collections.Generic;

namespace Telbeno.Lmo.Services
{
    public class NetworkUserStorageAreaService : IUserStorageAreaProvider
    {
        public static NetworkUserStorageAreaService Current { get; } = new NetworkUserStorageAreaService();
        public event EventHandler<PinAddedEventArgs> ItemPinned;

        public string GetNote(Guid id) => ServiceClient.Current.Request("storage/notes/" + id);

        public void AddPin(Pin pin)
        {
            // Only the pin's id and note are sent; a failed request throws before ItemPinned is
            // raised.
            ServiceClient.Current.Request("storage/pins", ServiceClient.Encode(new Dictionary<string, string> { { "id", pin.Id.ToString() }, { "note", pin.Note } }));
            ItemPinned?.Invoke(this, new PinAddedEventArgs { Pin = pin });
        }
    }
}
