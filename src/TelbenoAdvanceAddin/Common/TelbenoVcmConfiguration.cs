/*
 * Holds the server-sent minimum version and upgrade link, plus a flag set once they are loaded.
 */
namespace Telbeno.Lmo.Common
{
    public class TelbenoVcmConfiguration
    {
        public static TelbenoVcmConfiguration Current { get; } = new TelbenoVcmConfiguration();
        public bool ConfigLoaded;
        public string MinimumVersion, UpgradeUrl;
    }
}
