namespace FxBoltAppClient
{
    using System;
    using System.Windows;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            App.mainWindow = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            App.sideWindow = new SideWindow();
            App.sideWindow.Owner = this;
            App.sideWindow.Show();
            App.windowPosSame(Left, Top);
            // windowPosSame needs both windows, so it follows the main window only from here on.
            LocationChanged += (s, ev) => App.windowPosSame(Left, Top);

            App.loginWindow = new LoginWindow();
            App.loginWindow.Owner = this;
            App.loginWindow.Show();
        }

        public void onCustomEvent(string sJson)
        {
            // Called off the UI thread; Invoke hands an error back to App.DoCustomEvent's log.
            Dispatcher.Invoke(new Action(() =>
            {
                JObject root = JObject.Parse(sJson);
                textServer.Text = App.rockyModel.mainModel.serverAlive ? "Server: alive" : "Server: down";
                if (root["event"].ToString() == "message")
                {
                    listMessages.Items.Add(root["message"].ToString());
                }
            }));
        }
    }
}
