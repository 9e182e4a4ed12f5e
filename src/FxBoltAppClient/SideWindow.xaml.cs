namespace FxBoltAppClient
{
    using System;
    using System.Windows;

    /// <summary>
    /// Interaction logic for SideWindow.xaml
    /// </summary>
    public partial class SideWindow : Window
    {
        public SideWindow()
        {
            InitializeComponent();
        }

        public void onCustomLog(string sMessage, string sTime, string sType, int nLevel, string sStack)
        {
            // BeginInvoke, since the logger calls this while it holds its lock and the UI thread
            // may be waiting for that lock.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                listLogs.Items.Add(sTime + " [" + sType + "] " + sMessage);
            }));
        }
    }
}
