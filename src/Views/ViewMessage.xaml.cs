using System.Windows;
using PERSP.Properties;

namespace PERSP.Views
{
    /// <summary>
    /// Asks before a write. Going on with "don't ask again" checked saves UserAcceptWrite, which
    /// skips this window from then on.
    /// </summary>
    public partial class ViewMessage : Window
    {
        public ViewMessage()
        {
            InitializeComponent();
        }

        private void onOK(object sender, RoutedEventArgs e)
        {
            if (this.chkDontAskAgain.IsChecked == true)
            {
                Settings.Default.UserAcceptWrite = true;
                Settings.Default.Save();
            }
            this.DialogResult = true;
        }
    }
}
