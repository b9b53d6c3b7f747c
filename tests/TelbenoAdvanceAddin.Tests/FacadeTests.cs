/*
 * Exercises the facade end to end against a local Python server script that is restarted for each
 * test. Both mediator pipes record what they receive into a list. Each test starts signed on as
 * ann, with a non-mandatory client ID C-7 in state NotSet. The facade, mediator, service client
 * and client ID manager are shared static instances, so the constructor resets the parts the tests
 * depend on, and Dispose stops the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Telbeno.Lmo.Common;
using Telbeno.Lmo.CommunicationModel;
using Telbeno.Lmo.EventsManager;
using Telbeno.Lmo.Helper;
using Telbeno.Lmo.Preferences;
using Telbeno.Lmo.Server;
using Telbeno.Lmo.Services;
using Xunit;

public class FacadeTests : IDisposable
{
    const string Url = "http://localhost:8585/";
    /// <summary>
    /// Five levels above the test output directory; the stubs and examples paths below are relative
    /// to it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../"));
    static Process server;
    readonly List<string> received = new List<string>();
    /// <summary>
    /// The note is 254 characters, so its first 250 differ from the whole, which the long-preview
    /// test depends on.
    /// </summary>
    readonly Pin pin = new Pin { Id = Guid.NewGuid(), DocumentId = "D-5-137", ParentEventId = Guid.NewGuid(), Note = new string('n', 250) + " end" };

    public FacadeTests()
    {
        StartServer("1.0");
        foreach (string pipeName in new[] { "Ribbon", Mediator.ResearchBrowserPipeName })
        {
            // Registering the same names again replaces an earlier test's callbacks, so only this
            // instance's list receives messages.
            Mediator.Current.RegisterServiceProvider(pipeName, (method, arg) => received.Add(pipeName + " " + method + " " + arg));
        }
        ServiceClient.Current.SignOn("ann", "secret");
        ClientIdManager.SetIsMandatoryClientId(false);
        ClientIdManager.SetClientIdValue("C-7");
        ClientIdManager.SetState(ClientIdState.NotSet);
    }

    static Process Start(string fileName, string path) => Process.Start(new ProcessStartInfo(fileName, Root + path)
    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });

    static void StartServer(string minimumVersion)
    {
        server = Start("python3", "stubs/telbeno_server.py " + minimumVersion);
        server.BeginErrorReadLine();
        // Waits for the server's first output line before any request; stderr is read
        // asynchronously so its buffer never fills.
        server.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        // Guarded because some tests call Dispose midway and the test framework calls it again at
        // the end.
        if (!server.HasExited)
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    static string Get(string url) => new WebClient().DownloadString(url);

    /// <summary>
    /// Gets a delivery URL for the document, downloads its XML and takes the text between the first
    /// two double quotes as the file URL.
    /// </summary>
    static string DeliveredFileUrl(string pinId, string notes)
        => Facade.ExecuteGetDownloadXml(Facade.ExecuteGetDeliveryUrl(Url + "delivery?doc=D-5-137", pinId, notes)).Split('"')[1];

    [Fact]
    public void HostExampleStartsTheFacadeAndCallsTypedMethods()
    {
        Process host = Start("mono", "examples/WordHost/bin/Debug/net48/WordHost.exe");
        host.StandardInput.Write("ExecuteShowResearchBrowser\nNotifyRBLoadComplete\n");
        // Closing input ends the host's read loop, so it disposes the facade and exits, and
        // ReadToEnd returns.
        host.StandardInput.Close();
        // Void methods print "=> " with nothing after it because Invoke returns null.
        Assert.Equal("ResearchBrowser <- ExecuteShowResearchBrowser \n=> \nOnNotifyRBComplete\n=> \n", host.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void ExecuteByNameAndMessagesReachTheirClients()
    {
        Facade.Current.Execute(IntPtr.Zero, "ExecuteOpenDRBUrl", null, new object[] { "D-5-137" });
        Facade.Current.ExecuteSetDefaultJurisdictionToLeftPane(new Jurisdiction("Texas"));
        Facade.ExecuteUnregisterServiceProvider("Ribbon");
        Facade.Current.ExecuteShowResearchBrowser();
        Facade.Current.ExecuteSetDefaultJurisdictionToLeftPane(null);
        // Texas reaches both pipes while Ribbon is registered; after Ribbon is removed only
        // ResearchBrowser receives calls, and a null jurisdiction leaves nothing after the method
        // name.
        Assert.Equal("ResearchBrowser ExecuteOpenDRBUrl D-5-137|Ribbon ExecuteSetDefaultJurisdictionToLeftPane Texas|ResearchBrowser "
            + "ExecuteSetDefaultJurisdictionToLeftPane Texas|ResearchBrowser ExecuteShowResearchBrowser |ResearchBrowser ExecuteSetDefaultJurisdictionToLeftPane ", string.Join("|", received));
    }

    [Fact]
    public void NotifyRBLoadCompleteRaisesItsEventAndDisposeDisposesTheClientIdDialog()
    {
        bool raised = false;
        Facade.Current.OnNotifyRBComplete += () => raised = true;
        Facade.Current.NotifyRBLoadComplete();
        Form shown = null;
        // ExecuteShowClientIdDialog blocks in a modal loop. This timer fires inside that loop,
        // finds the open dialog and raises a navigation whose query carries clientid C-9 and an
        // empty rdf. The bare "flag" also exercises Decode's handling of keys without values.
        Timer timer = new Timer { Interval = 500, Enabled = true };
        timer.Tick += (sender, e) => { timer.Stop(); shown = Application.OpenForms[0]; typeof(WebBrowser).GetMethod("OnNavigating", BindingFlags.NonPublic
            | BindingFlags.Instance).Invoke(shown.Controls[0], new object[] { new WebBrowserNavigatingEventArgs(new Uri(Url + "?flag&clientid=C-9&rdf="), "") }); };
        Facade.Current.ExecuteShowClientIdDialog();
        // Close only hides a modal dialog, so it stays undisposed until the facade is disposed.
        Assert.False(shown.IsDisposed);
        Facade.Current.Dispose();
        Assert.True(raised && shown.IsDisposed);
        Assert.Contains("Ribbon ExecuteUpdateClientId C-9", received);
    }

    [Fact]
    public void VcmLoadsUnlessTheAddinIsBelowItsMinimumVersion()
    {
        Dispose();
        // A minimum of 99.0 is above the add-in's version, so loading the VCM reports false;
        // restarting with 1.0 makes it true.
        StartServer("99.0");
        Assert.False(Facade.ExecuteGetVcmOnTabClick());
        Dispose();
        StartServer("1.0");
        Assert.True(Facade.ExecuteGetVcmOnTabClick());
    }

    [Fact]
    public void CitedDocumentsAreThoseTheServerHolds()
    {
        Dictionary<string, string> found = Facade.ExecuteGetCitedDocuments(new Dictionary<string, string> { { "c1", "410  U.S. 113" } });
        Assert.Equal("D-410-113", Assert.Single(found).Value);
    }

    [Fact]
    public void DeliveredFileHoldsTheDocumentAndTheNotesOrTheStoredNoteForALongPreview()
    {
        string fileName = Path.GetTempFileName();
        // Notes containing "&" and spaces survive form encoding and come back unchanged in the
        // file.
        Assert.True(Facade.ExecuteDownloadFile(fileName, DeliveredFileUrl(Guid.NewGuid().ToString(), "short & plain")));
        Assert.Equal("Marbury v. Madison\nshort & plain", File.ReadAllText(fileName));
        // A file URL that fails makes the download return false instead of throwing.
        Assert.False(Facade.ExecuteDownloadFile(fileName, Url + "file/0"));
        Facade.Current.UserStorageArea.AddPin(pin);
        // After pinning, a delivery whose notes are the note's first 250 characters yields a file
        // ending with the full stored note.
        Assert.EndsWith(pin.Note, Get(DeliveredFileUrl(pin.Id.ToString(), pin.Note.Substring(0, 250))));
        Dispose();
        // With the server stopped, both calls return empty text instead of throwing.
        Assert.Equal("", Facade.ExecuteGetDeliveryUrl(Url + "delivery?doc=D-5-137", "", "notes") + Facade.ExecuteGetDownloadXml(Url + "delivery/1"));
    }

    [Fact]
    public void SignInSettingsRecordTheVersionForTheSessionThatAddCookiesCarries()
    {
        // The first settings request runs with no session; the second runs after signing on as
        // bob.
        CookieHelper.ClearSessionCookies();
        Facade.ExecuteSignInSettings();
        ServiceClient.Current.SignOn("bob", "secret");
        Facade.ExecuteSignInSettings();
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + "signinsettings");
        // The copied session cookie makes the server's response end with the version meta tag
        // recorded for that session.
        Facade.ExecuteAddCookies(request, Url);
        using (WebResponse response = request.GetResponse())
        {
            Assert.EndsWith("<meta id=\"Version\" content=\"Word16-test\">", new StreamReader(response.GetResponseStream()).ReadToEnd());
        }
    }

    [Fact]
    public void SignedInUserPassesValidationAndHasAClientIdOnlyOnceSet()
    {
        // With client IDs optional, validation passes. Once they are mandatory, the current client
        // ID reads as empty text until the state is Set, and then it returns C-7.
        Assert.True(Facade.Current.ExecuteValidateAndOpenForms());
        ClientIdManager.SetIsMandatoryClientId(true);
        Assert.True(Facade.Current.ExecuteValidateAndOpenForms(true));
        Assert.Equal("", Facade.ExecuteGetCurrentClientIdValue());
        ClientIdManager.SetState(ClientIdState.Set);
        Assert.Equal("C-7", Facade.ExecuteGetCurrentClientIdValue());
    }

    [Fact]
    public void CookieDeletionTickSignsOutAndClearsTheClientId()
    {
        MethodInfo tick = typeof(Facade).GetMethod("m_CookieDeletionTimer_Tick", BindingFlags.NonPublic | BindingFlags.Instance);
        // The handler is invoked twice, yet the expected list holds one clearing message per pipe;
        // afterwards the client ID is empty and the state is signed out.
        tick.Invoke(Facade.Current, new object[] { null, EventArgs.Empty });
        tick.Invoke(Facade.Current, new object[] { null, EventArgs.Empty });
        Assert.Equal("Ribbon ExecuteUpdateClientId |ResearchBrowser ExecuteUpdateClientId ", string.Join("|", received));
        Assert.Equal("", ClientIdManager.RetrieveClientIdValue());
        Assert.Equal(TelbenoApplicationState.SignedOut, StateManager.Validate());
    }

    [Fact]
    public void SavingAnotherUserRaisesUserChangedAndBroadcastsTheEntitlement()
    {
        bool changed = false;
        Facade.Current.OnUserChanged += (sender, e) => changed = true;
        // A fresh random ID always differs from the saved one, so OnUserChanged fires and the
        // ribbon receives an entitlement update.
        Preferences.Current.SaveCurrentTelbenoUserId(Guid.NewGuid().ToString(), "");
        Assert.True(changed);
        Assert.Contains("Ribbon ExecuteUpdateRibbonOnEntitlementChange Litigation Only & No Rake", received);
    }

    [Fact]
    public void PinsAndSignInsAreSentOnceToTheEventLog()
    {
        // Pinning queues one event and signing in flushes all of them. The log must hold exactly
        // one line with the pin's parent ID, and the sign-in must be its last line.
        Facade.Current.UserStorageArea.AddPin(pin);
        InstrumentationEventSink.InstrumentSuccessfulSignIn();
        string[] log = Get(Url + "storage/events").Split('\n');
        Assert.Contains("document=D-5-137", Assert.Single(log, line => line.Contains("parent=" + pin.ParentEventId)));
        Assert.Contains("name=SignIn", log[log.Length - 1]);
    }
}
