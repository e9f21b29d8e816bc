/*
 * Code-behind for a WPF dialog that closes with a true result when its close button is clicked.
 */
using System.Windows;

namespace QUADETRA.Views;

public partial class TermsAcceptanceRequiredWindow : Window
{
    public TermsAcceptanceRequiredWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog, and that call returns true.
        DialogResult = true;
    }
}
