/*
 * Signs a member in by posting the e-mail address, password and customer code as one JSON object
 * to the portal's login call. On success, the member from the reply and the trimmed address go to
 * the loggedIn callback. A refusal shows the portal's own message. Closing the window, by any
 * means, runs the closed callback.
 */
using System;
using System.Net;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Controls.Login
{
    /// <summary>
    /// Signs a member in on the portal with an e-mail address and password, and hands the member
    /// back; the caller closes the window then.
    /// </summary>
    public partial class Login : Window
    {
        readonly Action<Member, string> loggedIn;
        readonly string portalURL;
        readonly int customerCode;

        public Login(Action<Member, string> loggedIn, Action closed, string emailAddress, string portalURL, ResourceDictionary language, int customerCode)
        {
            // The language dictionary is merged before InitializeComponent, so the XAML's resource
            // lookups during loading can find its entries.
            Resources.MergedDictionaries.Add(language);
            InitializeComponent();
            this.loggedIn = loggedIn;
            this.portalURL = portalURL;
            this.customerCode = customerCode;
            emailTextBox.Text = emailAddress;
            // The closed callback is raised from the window's own Closed event, so it runs however
            // the window is closed.
            Closed += (sender, e) => closed();
        }

        void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string email = emailTextBox.Text.Trim();
            if (email == "" || passwordBox.Password == "")
            {
                MessageBox.Show(this, "Please enter your e-mail address and password.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Any exception below is logged and shown as an unreachable portal. This covers a
            // failed request, a reply that is not JSON, and an exception from the loggedIn
            // callback.
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    // The anonymous object gives the JSON property names as written here: email,
                    // password and customerCode.
                    string query = JsonConvert.SerializeObject(new { email, password = passwordBox.Password, customerCode });
                    JObject result = JObject.Parse(client.UploadString(new Uri(portalURL + "/softwarecontroller/login"), "POST", query));
                    if ((bool)result["Success"]) loggedIn(result["Member"].ToObject<Member>(), email);
                    else MessageBox.Show(this, (string)result["Message"], "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // The log gets the full exception text with its stack trace, while the user sees
                // only a general message.
                TuningFactory.LogError("An error occured logging in. Error: " + ex.ToString());
                MessageBox.Show(this, "The portal could not be reached. Please ensure that your internet connection is working and try again.", "Login", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
