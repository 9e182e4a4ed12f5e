namespace FxBoltAppClient
{
    using System;
    using System.Windows;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        private void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockySockClientTcp.ConnectToServer(textAddress.Text, textPort.Text) == false)
            {
                textStatus.Text = "The server address is not valid";
            }
        }

        public void onCustomEvent(string sJson)
        {
            // Called off the UI thread; Invoke hands an error back to App.DoCustomEvent's log.
            Dispatcher.Invoke(new Action(() =>
            {
                JObject root = JObject.Parse(sJson);
                string sEvent = root["event"].ToString();
                if (sEvent == "close")
                {
                    textStatus.Text = root["message"].ToString();
                }
                else if (sEvent == "open")
                {
                    App.mainWindow.onCustomEvent(sJson);
                    Close();
                }
            }));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // From now on App.DoCustomEvent hands events to the main window.
            App.loginWindow = null;
        }
    }
}
