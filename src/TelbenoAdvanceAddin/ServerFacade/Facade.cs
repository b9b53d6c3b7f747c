/*
 * Acts as a lazily created, process-wide entry point that the add-in calls by method name to reach
 * the service client, preferences, client-id handling and the mediator that updates the ribbon.
 * Creating the instance starts a cookie-clearing timer and subscribes to pin, entitlement and
 * user-ID events, so the first read of Current has side effects. The sign-in path loads remote
 * configuration when needed, blocks on forced upgrades, asks StateManager for the state, and may
 * fetch the user's identity through a hidden browser, show preferences or show the client-id
 * dialog. Ribbon changes are sent as named broadcasts through Commuter.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;
using Telbeno.Lmo.Dialogs;
using System.Reflection;
using Telbeno.Lmo.Helper;
using Telbeno.Lmo.Preferences;
using Telbeno.Lmo.Services;
using Telbeno.Lmo.Versioning;
using Telbeno.Lmo.ExceptionHandler;
using Telbeno.Lmo.Common;
using Telbeno.Lmo.Logger;
using Telbeno.Lmo.CommunicationModel;
using Telbeno.Lmo.EventsManager;
using System.Collections.Generic;
using System.Net;
using System.Configuration;

namespace Telbeno.Lmo.Server
{
    using Preferences = Telbeno.Lmo.Helper.Preferences;

    /// <summary>
    /// Implementation of a facade pattern
    /// </summary>
    public class Facade : IDisposable
    {
        /// <summary>
        /// Holds the most recent ClientIdBrowser created by ExecuteShowClientIdDialog, so Dispose
        /// can release it.
        /// </summary>
        ClientIdBrowser form = null;
        public IPreferences SharedPreferences { get; set; }
        private bool disposed = false;
        public event EventHandler<EventArgs> OnUserChanged;
        public event Action OnNotifyRBComplete;
        /// <summary>
        /// Backing field for the singleton, filled on the first read of Current, which runs the
        /// private constructor.
        /// </summary>
        private static Facade current;
        public static Facade Current
        {
            get
            {
                return current ?? (current = new Facade());
            }
        }

        private Mediator m_commuter = null;
        /// <summary>
        /// Caches Mediator.Current on first use; all ribbon broadcasts in this class go through it.
        /// </summary>
        public Mediator Commuter
        {
            get
            {
                if (m_commuter == null)
                {
                    m_commuter = Mediator.Current;
                }
                return m_commuter;
            }
        }

        public IUserStorageAreaProvider UserStorageArea { get; set; }
        /// <summary>
        /// SystemIdle priority lets ticks run only when the dispatcher has no higher-priority work,
        /// and the timer uses the dispatcher of the thread that creates the Facade.
        /// </summary>
        DispatcherTimer m_CookieDeletionTimer = new DispatcherTimer(DispatcherPriority.SystemIdle);

        /// <summary>
        /// Private so that instances come only from Current; it starts the timer, then binds the
        /// user storage service before subscribing to its pin event and to preference
        /// notifications.
        /// </summary>
        Facade()
        {
            StartCookieDeletionTimer();
            UserStorageArea = NetworkUserStorageAreaService.Current;
            UserStorageArea.ItemPinned += new EventHandler<PinAddedEventArgs>(UserStorageArea_ItemPinned);
            Preferences.Current.OnEntitlementUpdated += OnEntitlementUpdated;
            Preferences.Current.OnUserIDChanged += new EventHandler<EventArgs>(Current_OnUserIDChanged);
        }

        /// <summary>
        /// Relays the preference user-ID change to OnUserChanged subscribers with the Facade as
        /// sender.
        /// </summary>
        private void Current_OnUserIDChanged(object sender, EventArgs e)
        {
            if (OnUserChanged != null)
            {
                OnUserChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each pin is logged as a new event with a fresh Guid, linked to the pin's parent event
        /// id, and the logged events are then written to user storage straight away.
        /// </summary>
        void UserStorageArea_ItemPinned(object sender, PinAddedEventArgs e)
        {
            LmoEventArguments eventArguments = LmoEventLogger.Current.PreparePinEventArguments(e.Pin, e.Pin.DocumentId);
            LmoEventLogger.Current.InsertEvent(Guid.NewGuid(), e.Pin.ParentEventId, eventArguments);
            LmoEventLogger.InsertEventsToUserStorage();
        }


        /// <summary>
        /// The form is disposed only on an explicit Dispose call and only once; the disposed flag
        /// blocks repeat work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing && form != null)
                {
                    form.Dispose();
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Dispatch by name: only when window is IntPtr.Zero is a public method matching methodName
        /// looked up on this type and invoked with args; any other handle does nothing.
        /// </summary>
        public void Execute(IntPtr window, string methodName, object source, object[] args)
        {
            if (window == IntPtr.Zero)
            {
                MethodInfo method = this.GetType().GetMethod(methodName);
                method.Invoke(this, args);
            }
        }

        public static Dictionary<string, string> ExecuteGetCitedDocuments(Dictionary<string, string> citationDocuments)
        {
            return ServiceClient.Current.GetCitedDocuments(citationDocuments);
        }

        /// <summary>
        /// Raises OnNotifyRBComplete only when at least one handler is attached.
        /// </summary>
        public void NotifyRBLoadComplete()
        {
            if (OnNotifyRBComplete != null)
            {
                OnNotifyRBComplete();
            }
        }

        /// <summary>
        /// Implementing IDisposeable pattern
        /// </summary>
        public void Dispose()
        {
            // Cleanup is done here, so finalization is suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void ExecuteShowPreferencesDialog(PreferenceCallerType appType)
        {
            ShowPreferences(appType);
        }

        /// <summary>
        /// Makes sure the remote configuration is loaded before opening the dialog and returns
        /// without showing it if loading fails or a forced upgrade is pending.
        /// </summary>
        private void ShowPreferences(PreferenceCallerType callerType)
        {
            if (!TelbenoVcmConfiguration.Current.ConfigLoaded)
            {
                if (!ExecuteGetVcmOnTabClick())
                    return;
            }
            PreferencesWindow preferencesWindow = new PreferencesWindow(callerType);
            preferencesWindow.ShowDialog();

            // Flags set while the modal dialog was open are read only after ShowDialog returns.
            if (Preferences.Current.ShowClientId)
            {
                if (Preferences.Current.IsClientIdReturnValueSet)
                {
                    WriteClientIdFlag(Preferences.Current.ClientIdReturnValue);
                }

                // After a sign-out inside the dialog the state is checked again: a signed-in user
                // without a client id is prompted for one, and any other state clears the client
                // id on the ribbon.
                if (Preferences.Current.HasSignedOutHappened)
                {
                    TelbenoApplicationState applicationState = StateManager.Validate();
                    if (applicationState == TelbenoApplicationState.SignedInWithoutClientId)
                    {
                        ExecuteShowClientIdDialog();
                    }
                    else
                    {
                        UpdateRibbon(null);
                    }
                }
            }
            // The default jurisdiction, when set, is pushed to the left pane each time the dialog
            // closes.
            if (Preferences.Current.DefaultJurisdiction != null)
            {
                ExecuteSetDefaultJurisdictionToLeftPane(Preferences.Current.DefaultJurisdiction);
            }
        }

        public void ExecuteShowPreferencesFromSuggestionDialog()
        {
            ShowPreferences(PreferenceCallerType.SuggestionDialog);
        }

        /// <summary>
        /// Picks the client-id page: with no stored id the plain entry URL is used; otherwise the
        /// placeholders clientvalue and rdfvalue are replaced, so a template ending in
        /// c=clientvalue with id A12 becomes c=A12.
        /// </summary>
        public void ExecuteShowClientIdDialog()
        {
            form = new ClientIdBrowser();
            string clientId = ClientIdManager.RetrieveClientIdValue();
            string researchDescription = ClientIdManager.RetrieveResearchDescriptionValue();

            string url = string.Empty;
            if (string.IsNullOrEmpty(clientId))
            {
                url = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("EnterClientIdUrl");
            }
            else
            {
                url = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("EnterClientIdWithCurrentUrl");
                url = url.Replace("clientvalue", clientId) ;
                url = url.Replace("rdfvalue", researchDescription);
            }
            // The client id is read again after the browser call, so the ribbon gets whatever
            // value is stored at that point.
            form.ShowClientIdBrowser(url);

            UpdateRibbon(ClientIdManager.RetrieveClientIdValue());
        }

        /// <summary>
        /// Null or empty ids are both broadcast as an empty string, which clears the ribbon value.
        /// </summary>
        private void UpdateRibbon(string clientIdValue)
        {
            if (string.IsNullOrEmpty(clientIdValue))
            {
                clientIdValue = string.Empty;
            }
            Commuter.Broadcast("ExecuteUpdateClientId", clientIdValue);
        }

        /// <summary>
        /// A null or empty entitlement is replaced by a fixed default text before it is broadcast.
        /// </summary>
        private void UpdateRibbonOnEntitlementChange(string entitlement)
        {
            if (string.IsNullOrEmpty(entitlement))
            {
                entitlement = "Litigation Only & No Rake";
            }
            Commuter.Broadcast("ExecuteUpdateRibbonOnEntitlementChange", entitlement);
        }

        private void OnEntitlementUpdated(string entitlement)
        {
            UpdateRibbonOnEntitlementChange(entitlement);
        }

        /// <summary>
        /// Gives the client id only in the SignedOnHavingClientId state and an empty string in
        /// every other state.
        /// </summary>
        public static string ExecuteGetCurrentClientIdValue()
        {
            if (StateManager.Validate() != TelbenoApplicationState.SignedOnHavingClientId)
            {
                return string.Empty;
            }
            return ClientIdManager.RetrieveClientIdValue();
        }

        /// <summary>
        /// Returns false when the configuration fetch throws a TelbenoServiceException, after
        /// logging it and showing the branded connection error, or when the fetched version status
        /// demands a forced upgrade; other exception types are not caught here.
        /// </summary>
        public static bool ExecuteGetVcmOnTabClick()
        {
            try
            {
                ServiceClient.Current.RetrieveConfig();

                if (VersionManager.Current.CurrentStatus == VersionStatus.ForcedUpgrade)
                {
                    return false;
                }
            }
            catch (TelbenoServiceException existingException)
            {
                AddInTrace.WriteException(existingException);
                //show message
                MessageBox.Show(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("ConnectionError"), TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("MessageBoxCaption"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A notes preview longer than 249 characters is replaced by the full note read from user
        /// storage, so a 300-character preview triggers GetNote with pinId parsed as a Guid. A
        /// service failure is logged and the result is an empty string.
        /// </summary>
        public static string ExecuteGetDeliveryUrl(string url, string pinId, string notesPreview)
        {
            string deliveryImageUrl = string.Empty;
            try
            {
                string notesValue = notesPreview;
                if (!string.IsNullOrEmpty(notesValue) && notesValue.Length > 249)
                {
                    Guid id = new Guid(pinId);
                    notesValue = Facade.Current.UserStorageArea.GetNote(id);
                }


                deliveryImageUrl = ServiceClient.Current.PostDeliveryUrl(url, notesValue);
            }
            catch (TelbenoServiceException existingException)
            {
                AddInTrace.WriteException(existingException);
                return deliveryImageUrl;
            }
            return deliveryImageUrl;


        }
        /// <summary>
        /// Calls a service method to save singin settings on server
        /// </summary>
        public static void ExecuteSignInSettings()
        {
            // Only SystemException-derived failures are caught and logged; the call otherwise has
            // no result.
            try
            {
                ServiceClient.Current.SetSignInSettings();
            }
            catch (SystemException ex)
            {
                AddInTrace.WriteException(ex);
            }
        }

        /// <summary>
        /// Returns an empty string when the service call fails.
        /// </summary>
        public static string ExecuteGetDownloadXml(string url)
        {
            string downloadXml = string.Empty;
            try
            {
                downloadXml = ServiceClient.Current.GetDownloadXml(url);
            }
            catch (TelbenoServiceException existingException)
            {
                AddInTrace.WriteException(existingException);
                return downloadXml;
            }
            return downloadXml;
        }

        public static bool ExecuteDownloadFile(string fileName, string downloadUrl)
        {
            return ServiceClient.DownloadDeliveryUrlFile(fileName, downloadUrl);
        }

        /// <summary>
        /// Service failures while attaching cookies are logged, and the request goes on without
        /// them.
        /// </summary>
        public static void ExecuteAddCookies(HttpWebRequest request, string url)
        {
            try
            {
                ServiceClient.AddCookies(request, url);
            }
            catch (TelbenoServiceException existingException)
            {
                AddInTrace.WriteException(existingException);
            }
        }

        /// <summary>
        /// Returns true only when the user ends up signed in with a client id, or, when
        /// checkOnlySignIn is set, in any state other than SignedOut. Configuration and
        /// forced-upgrade checks come first and end the call early.
        /// </summary>
        public bool ExecuteValidateAndOpenForms(bool checkOnlySignIn = false)
        {
            if (!TelbenoVcmConfiguration.Current.ConfigLoaded)
            {
                if(!ExecuteGetVcmOnTabClick())
                    return false;
            }

            if (VersionManager.Current.CurrentStatus == VersionStatus.ForcedUpgrade)
            {
                VersionManager.Current.DisplayVersionDialog();
                return false;
            }

            TelbenoApplicationState state = StateManager.Validate();
            bool signInRequested = false;

            // A signed-in state whose stored user id is still None starts a hidden browser request
            // to the sign-in settings page with the version parameter appended; Navigate is
            // asynchronous, so the handler may save the id after this method returns.
            if (state == TelbenoApplicationState.SignedOnHavingClientId || state == TelbenoApplicationState.SignedInWithoutClientId)
            {
                if (Preferences.Current.CurrentTelbenoUserId == "None") 
                {
                    WebBrowser signInRequest = new WebBrowser();
                    string versionInformation = ConfigurationManager.AppSettings["VersionInformation"];
                    string completeVersionParameter = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("VersionParameter") + versionInformation;
                    signInRequest.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(signInRequest_DocumentCompleted);
                    signInRequest.Navigate(new Uri(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("SignInSettings") + completeVersionParameter));
                    signInRequested = true;
                }
            }

            if (!signInRequested)
            {
                if (state == TelbenoApplicationState.SignedOnHavingClientId)
                {
                    return true;
                }

                // A signed-out user has the stored id reset to None, so the next signed-in check
                // fetches the identity, and then sees the preferences dialog.
                if (state == TelbenoApplicationState.SignedOut)
                {
                    Preferences.Current.SaveCurrentTelbenoUserId("None", "None");
                    ExecuteShowPreferencesDialog(PreferenceCallerType.SuggestionPanel);
                }
            }

            // State is read again because the dialogs above may have changed it.
            state = StateManager.Validate();

            if (checkOnlySignIn)  //no need to check for ClientId
            {
                if (state == TelbenoApplicationState.SignedOut)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            // The client-id dialog gets one chance, and the final answer depends on the state
            // afterwards.
            if (state == TelbenoApplicationState.SignedInWithoutClientId)
            {
                ExecuteShowClientIdDialog();
                state = StateManager.Validate();
            }

            return state == TelbenoApplicationState.SignedOnHavingClientId;
        }

        /// <summary>
        /// Reads identity values from the content attribute of elements found by id on the loaded
        /// sign-in page; a missing element yields None, so a page without product or work-type
        /// elements stores None,None. A user id of None is not blank and is still saved.
        /// </summary>
        private void signInRequest_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            bool isMandatoryClientId = false;
            WebBrowser browser = sender as WebBrowser;
            if (browser == null || (browser.Document == null))
            {
                return;
            }
            HtmlElement userElement = browser.Document.GetElementById("WebId");
            HtmlElement productElement = browser.Document.GetElementById("ribbonPInfo");
            HtmlElement workTypeElement = browser.Document.GetElementById("ribbonWRInfo");
            if (Preferences.Current.ShowClientId)
            {
                // The mandatory-client-id flag changes only when client ids are shown and the
                // content attribute parses as a boolean; any other text leaves it as it was.
                HtmlElement clientIDElement = browser.Document.GetElementById("ClientID");
                if (clientIDElement != null && clientIDElement.GetAttribute("content") !=null)
                {
                    bool booleanResult;
                    if (Boolean.TryParse(browser.Document.GetElementById("ClientID").GetAttribute("content"), out booleanResult))
                    {
                        isMandatoryClientId = booleanResult;
                        ClientIdManager.SetIsMandatoryClientId(isMandatoryClientId);
                    }
                }
            }
            string userId = userElement != null ? userElement.GetAttribute("content") : "None";
            string researchProduct = productElement != null ? productElement.GetAttribute("content") : "None";
            string workType = workTypeElement != null ? workTypeElement.GetAttribute("content") : "None";
            string completeResearchProduct = researchProduct + "," + workType;
            if (!string.IsNullOrWhiteSpace(userId))
            {
                InstrumentationEventSink.InstrumentSuccessfulSignIn();
                Preferences.Current.SaveCurrentTelbenoUserId(userId, completeResearchProduct);
            }
        }


        public static void ExecuteUnregisterServiceProvider(string clientPipeName)
        {
            Mediator.Current.UnregisterServiceProvider(clientPipeName);
        }

        public void ExecuteSetDefaultJurisdictionToLeftPane(Jurisdiction defaultJurisdiction)
        {
            Commuter.Broadcast("ExecuteSetDefaultJurisdictionToLeftPane", defaultJurisdiction);
        }
        public void ExecuteOpenDRBUrl(object arguments)
        {
            Mediator.Current.SendMessageToResearchBrowser("ExecuteOpenDRBUrl", arguments);
        }
        public void ExecuteShowResearchBrowser()
        {
            Mediator.Current.SendMessageToResearchBrowser("ExecuteShowResearchBrowser");
        }

        private static void WriteClientIdFlag(bool isMandatoryClientId)
        {
            ClientIdManager.SetIsMandatoryClientId(isMandatoryClientId);
        }

        #region Private methods

        /// <summary>
        /// Starts cookie delection timer by retriving the interval from Telbeno configuration
        /// </summary>
        private void StartCookieDeletionTimer()
        {
            // Uses the configured interval in milliseconds, falling back to 17700000 when the
            // value is missing or not a number.
            double clientIdExpirationPeriod = double.TryParse(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("CookieDeletionInterval"), out clientIdExpirationPeriod) ? clientIdExpirationPeriod : 17700000;
            m_CookieDeletionTimer.Interval = TimeSpan.FromMilliseconds(clientIdExpirationPeriod);
            m_CookieDeletionTimer.Tick += new EventHandler(m_CookieDeletionTimer_Tick);
            m_CookieDeletionTimer.Start();

        }

        /// <summary>
        /// Logic to delete session cookies on each timer interval
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_CookieDeletionTimer_Tick(object sender, EventArgs e)
        {
            // Nothing changes unless cookies were actually cleared; then the stored client id is
            // emptied, its state is reset, and the ribbon is cleared. Exceptions are logged so
            // they do not reach the dispatcher.
            try
            {
                bool wasCookieDeleted = CookieHelper.ClearSessionCookies();
                if (!wasCookieDeleted)
                {
                    return;
                }

                //LCM-50210 Work around to reset clientid on Cookie expiry
                ClientIdManager.SetClientIdValue(string.Empty);
                ClientIdManager.SetState(ClientIdState.NotSet);

                UpdateRibbon(null);
            }
            catch (Exception ex)
            {
                AddInTrace.WriteException(ex);
            }
        }
        #endregion
    }
}
