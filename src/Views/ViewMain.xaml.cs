using System.Windows;
using PERSP.ViewModels;

namespace PERSP.Views
{
    /// <summary>
    /// Interaction logic for ViewMain.xaml
    /// </summary>
    public partial class ViewMain : Window
    {
        public ViewMain()
        {
            InitializeComponent();
            var viewModel = new VMMain();
            this.DataContext = viewModel;
            // Closing by the title bar follows the same rule as the close button.
            this.Closing += (s, e) => e.Cancel = !viewModel.CloseCommand.CanExecute(null);
        }
    }
}
