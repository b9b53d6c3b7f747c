/*
 * Keeps the client ID, research description and their state in static fields shared across the
 * add-in. Setting a value leaves State unchanged, since State is set on its own.
 */
namespace Telbeno.Lmo.Helper
{
    public enum ClientIdState { NotSet, Set }

    public static class ClientIdManager
    {
        static string clientId, researchDescription;
        /// <summary>
        /// Internal because StateManager.Validate reads these directly; other callers change them
        /// through the setters.
        /// </summary>
        internal static ClientIdState State;
        internal static bool IsMandatoryClientId;

        public static string RetrieveClientIdValue() => clientId;
        public static string RetrieveResearchDescriptionValue() => researchDescription;
        public static void SetClientIdValue(string value) => clientId = value;
        public static void SetResearchDescriptionValue(string value) => researchDescription = value;
        public static void SetState(ClientIdState state) => State = state;
        public static void SetIsMandatoryClientId(bool isMandatoryClientId) => IsMandatoryClientId = isMandatoryClientId;
    }
}
