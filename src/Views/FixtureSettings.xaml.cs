using System.Windows.Controls;

namespace HUD725FlashFunc.Views;

/// <summary>
/// Interaction logic for FixtureSettings.xaml
/// </summary>
public partial class FixtureSettings : UserControl
{
    /// <summary>
    /// Code-behind only builds the XAML tree; loading and saving live in FixtureSettingsViewModel.
    /// </summary>
    public FixtureSettings() {
        InitializeComponent();
    }
}
