/*
 * Holds user preferences in one shared instance and raises change events when a saved user ID or
 * research product differs from the last one.
 */
using System;
using Telbeno.Lmo.Preferences;

namespace Telbeno.Lmo.Helper
{
    public class Preferences : IPreferences
    {
        public static Preferences Current { get; } = new Preferences();
        public event Action<string> OnEntitlementUpdated;
        public event EventHandler<EventArgs> OnUserIDChanged;
        /// <summary>
        /// Client IDs are shown by default; the other flags start false.
        /// </summary>
        public bool ShowClientId = true, IsClientIdReturnValueSet, ClientIdReturnValue, HasSignedOutHappened;
        public Jurisdiction DefaultJurisdiction;
        public string CurrentTelbenoUserId { get; private set; } = "None";
        string researchProduct;

        public void SaveCurrentTelbenoUserId(string userId, string researchProduct)
        {
            // Each value is compared on its own, so one call can raise neither event, one or both,
            // and saving the same values again raises nothing.
            if (userId != CurrentTelbenoUserId)
            {
                CurrentTelbenoUserId = userId;
                OnUserIDChanged?.Invoke(this, EventArgs.Empty);
            }
            if (researchProduct != this.researchProduct)
            {
                this.researchProduct = researchProduct;
                OnEntitlementUpdated?.Invoke(researchProduct);
            }
        }
    }
}
