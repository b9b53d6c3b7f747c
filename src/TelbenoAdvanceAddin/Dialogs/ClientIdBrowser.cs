/*
 * Shows a modal web page for choosing a client ID and checks every navigation. Once a URL carries
 * both clientid and rdf query values, it stores them, marks the state Set and closes.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Telbeno.Lmo.Helper;
using Telbeno.Lmo.Services;

namespace Telbeno.Lmo.Dialogs
{
    public class ClientIdBrowser : Form
    {
        WebBrowser browser = new WebBrowser { Dock = DockStyle.Fill };

        public ClientIdBrowser()
        {
            Text = "Client ID";
            Controls.Add(browser);
            browser.Navigating += (sender, e) =>
            {
                // Decode gives an empty query no pairs, so plain page navigations pass through
                // untouched.
                Dictionary<string, string> query = ServiceClient.Decode(e.Url.Query.TrimStart('?'));
                if (query.ContainsKey("clientid") && query.ContainsKey("rdf"))
                {
                    ClientIdManager.SetClientIdValue(query["clientid"]);
                    ClientIdManager.SetResearchDescriptionValue(query["rdf"]);
                    ClientIdManager.SetState(ClientIdState.Set);
                    Close();
                }
            };
        }

        public void ShowClientIdBrowser(string url)
        {
            browser.Navigate(url);
            // Blocks until the navigation handler or the user closes the form; closing does not
            // dispose it.
            ShowDialog();
        }
    }
}
