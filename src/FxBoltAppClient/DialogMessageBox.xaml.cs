/*
 * Shows a window whose title and message text come from the constructor's two arguments, and
 * closes it from the ButtonOk_Click handler.
 */
namespace FxBoltAppClient
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for DialogMessageBox.xaml
    /// </summary>
    public partial class DialogMessageBox : Window
    {
        public DialogMessageBox(string sTitle, string sMessage)
        {
            InitializeComponent();
            Title = sTitle;
            textMessage.Text = sMessage;
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
