namespace FxBoltAppClient
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for ClickPointWindow.xaml
    /// </summary>
    public partial class ClickPointWindow : Window
    {
        public ClickPointWindow()
        {
            InitializeComponent();
        }
    }
}
