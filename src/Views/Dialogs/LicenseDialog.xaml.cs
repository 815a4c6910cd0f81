using System.Windows;
using MonoMate.ViewModels;

namespace MonoMate.Views.Dialogs
{
    public partial class LicenseDialog : Window
    {
        private readonly LicenseViewModel _viewModel;

        public LicenseDialog(LicenseViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();

            // The dialog closes itself with true as soon as the shared view model reports a valid
            // licence. The handler is removed on close, since a closed dialog cannot take a result.
            System.ComponentModel.PropertyChangedEventHandler onLicensed = (_, e) =>
            {
                if (e.PropertyName == nameof(LicenseViewModel.IsLicensed) && viewModel.IsLicensed)
                {
                    DialogResult = true;
                    Close();
                }
            };
            viewModel.PropertyChanged += onLicensed;
            Closed += (_, _) => viewModel.PropertyChanged -= onLicensed;

            LicenseKeyTextBox.Focus();
        }

        private void ContinueTrialMode_Click(object sender, RoutedEventArgs e)
        {
            // Trial mode returns false, so the caller does not start conversion.
            DialogResult = false;
            Close();
        }
    }
}
