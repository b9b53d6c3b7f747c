/*
 * Builds a preferences dialog whose controls start from the current preference values. Sign-in and
 * sign-out act at once. The client ID checkboxes, the sign-out flag and the chosen jurisdiction
 * are written back only when the form closes. The jurisdiction list comes from a
 * semicolon-separated configuration value.
 */
using System.Linq;
using System.Windows.Forms;
using Telbeno.Lmo.Common;
using Telbeno.Lmo.ExceptionHandler;
using Telbeno.Lmo.Helper;
using Telbeno.Lmo.Preferences;
using Telbeno.Lmo.Services;

namespace Telbeno.Lmo.Dialogs
{
    using Preferences = Telbeno.Lmo.Helper.Preferences;

    public class PreferencesWindow : Form
    {
        CheckBox useClientIds = new CheckBox { Text = "Use client IDs", Checked = Preferences.Current.ShowClientId, AutoSize = true };
        CheckBox clientIdRequired = new CheckBox { Text = "Client ID required", Checked = Preferences.Current.ClientIdReturnValue, AutoSize = true };
        ComboBox jurisdictions = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Set by the sign-out button so that closing can record whether a sign-out happened while
        /// the dialog was open.
        /// </summary>
        bool signedOut;

        public PreferencesWindow(PreferenceCallerType callerType)
        {
            TelbenoConfiguration configuration = TelbenoConfiguration.TelbenoConfigurationInstance;
            TextBox userId = new TextBox(), password = new TextBox { UseSystemPasswordChar = true };
            Button signIn = new Button { Text = "Sign in" }, signOut = new Button { Text = "Sign out" }, ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            jurisdictions.Items.AddRange(configuration.GetSingleValue("Jurisdictions").Split(';').Select(name => new Jurisdiction(name)).ToArray());
            // Joining with an empty string turns a null default into empty text instead of
            // throwing.
            jurisdictions.Text = "" + Preferences.Current.DefaultJurisdiction;
            Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Controls = { new Label { Text = "User ID" }, userId,
                new Label { Text = "Password" }, password, signIn, signOut, useClientIds, clientIdRequired, new Label { Text = "Jurisdiction" }, jurisdictions, ok } });
            Text = "Preferences";
            signIn.Click += (sender, e) =>
            {
                try
                {
                    // A failed sign-on arrives as TelbenoServiceException and is shown as a
                    // branded message; the dialog stays open.
                    ServiceClient.Current.SignOn(userId.Text, password.Text);
                }
                catch (TelbenoServiceException)
                {
                    MessageBox.Show(configuration.GetSingleBrandValue("SignOnFailed"), configuration.GetSingleBrandValue("MessageBoxCaption"));
                }
            };
            signOut.Click += (sender, e) =>
            {
                // Expired cookies make StateManager.Validate report signed out, and saving "None"
                // raises the user and entitlement events only if those values changed.
                CookieHelper.ClearSessionCookies();
                signedOut = true;
                Preferences.Current.SaveCurrentTelbenoUserId("None", "None");
            };
            // Focus goes to the user ID box only when the dialog is opened from the suggestion
            // panel while signed out.
            ActiveControl = callerType == PreferenceCallerType.SuggestionPanel && StateManager.Validate() == TelbenoApplicationState.SignedOut ? (Control)userId : useClientIds;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Preferences.Current.ShowClientId = useClientIds.Checked;
            // Must run before ClientIdReturnValue is overwritten because it compares the checkbox
            // with the old value; for example, old false and checked true give true.
            Preferences.Current.IsClientIdReturnValueSet = clientIdRequired.Checked != Preferences.Current.ClientIdReturnValue;
            Preferences.Current.ClientIdReturnValue = clientIdRequired.Checked;
            Preferences.Current.HasSignedOutHappened = signedOut;
            // With nothing selected the default jurisdiction becomes null.
            Preferences.Current.DefaultJurisdiction = jurisdictions.SelectedItem as Jurisdiction;
            base.OnFormClosed(e);
        }
    }
}
