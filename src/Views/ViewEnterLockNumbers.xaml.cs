using System.Windows;
using PERSP.Models.PER_Connection;

namespace PERSP.Views
{
    /// <summary>
    /// Takes the four digits of the lock and sends them to the unit to unlock it. The result of
    /// the window is the result of the unlock.
    /// </summary>
    public partial class ViewEnterLockNumbers : Window
    {
        private readonly IPERConnection pERConnection;

        public ViewEnterLockNumbers(IPERConnection pERConnection)
        {
            InitializeComponent();
            this.pERConnection = pERConnection;
        }

        private void onOK(object sender, RoutedEventArgs e)
        {
            var keys = new byte[] { (byte)this.txtKey1.Data, (byte)this.txtKey2.Data, (byte)this.txtKey3.Data, (byte)this.txtKey4.Data };
            if (this.pERConnection.RequestProtectSet(keys, false))
            {
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show(this, Utils.GetStringResource("StrMessUnlockFailed"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                this.DialogResult = false;
            }
        }
    }
}
