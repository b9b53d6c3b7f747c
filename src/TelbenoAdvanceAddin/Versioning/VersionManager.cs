/*
 * Compares the add-in assembly's version with the server's minimum version, and can show a branded
 * upgrade message with the upgrade link.
 */
using System;
using System.Windows.Forms;
using Telbeno.Lmo.Common;

namespace Telbeno.Lmo.Versioning
{
    public enum VersionStatus { UpToDate, ForcedUpgrade }

    public class VersionManager
    {
        public static VersionManager Current { get; } = new VersionManager();

        public VersionStatus CurrentStatus => typeof(VersionManager).Assembly.GetName().Version < new Version(TelbenoVcmConfiguration.Current.MinimumVersion)
            ? VersionStatus.ForcedUpgrade : VersionStatus.UpToDate;

        public void DisplayVersionDialog()
        {
            TelbenoConfiguration configuration = TelbenoConfiguration.TelbenoConfigurationInstance;
            MessageBox.Show(configuration.GetSingleBrandValue("UpgradeMessage") + " " + TelbenoVcmConfiguration.Current.UpgradeUrl,
                configuration.GetSingleBrandValue("MessageBoxCaption"));
        }
    }
}
