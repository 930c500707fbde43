/*
 * Shows the product version and the licence summary text that its caller passes in.
 */
using System.Windows;
using SelreTra.Services;

namespace SelreTra.Views;

public partial class AboutWindow : Window
{
    public AboutWindow(string licenseSummary)
    {
        InitializeComponent();
        VersionText.Text = "Version " + ProductInfo.VersionText;
        LicenseText.Text = licenseSummary;
    }
}
