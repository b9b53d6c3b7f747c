/*
 * Derives the add-in's sign-in state from the shared client's session cookies and the client ID
 * settings.
 */
using System.Linq;
using Telbeno.Lmo.Helper;
using Telbeno.Lmo.Services;

namespace Telbeno.Lmo.Common
{
    public enum TelbenoApplicationState { SignedOut, SignedInWithoutClientId, SignedOnHavingClientId }

    public static class StateManager
    {
        /// <summary>
        /// With no session cookie the user is signed out; otherwise a set client ID, or one that is
        /// not mandatory, counts as fully signed on.
        /// </summary>
        public static TelbenoApplicationState Validate() => !ServiceClient.Current.SessionCookies.Any() ? TelbenoApplicationState.SignedOut
            : ClientIdManager.State == ClientIdState.Set || !ClientIdManager.IsMandatoryClientId ? TelbenoApplicationState.SignedOnHavingClientId
            : TelbenoApplicationState.SignedInWithoutClientId;
    }
}
