/*
 * Modal dialog that turns three radio buttons into a PhaseFixOption, which callers read from
 * SelectedOption after ShowDialog returns true.
 */
using System.Windows;
using MonoMate.Models;

namespace MonoMate.Views.Dialogs
{
    public partial class PhaseFixDialog : Window
    {
        public PhaseFixOption SelectedOption { get; private set; }

        public PhaseFixDialog()
        {
            InitializeComponent();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            // Right and split are checked explicitly. Any other state, including no radio checked,
            // falls back to UseLeft.
            if (UseRightRadio.IsChecked == true) SelectedOption = PhaseFixOption.UseRight;
            else if (SplitRadio.IsChecked == true) SelectedOption = PhaseFixOption.SplitToTwo;
            else SelectedOption = PhaseFixOption.UseLeft;

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
