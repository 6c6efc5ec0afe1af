using System.Windows.Controls;

namespace HUD725FlashFunc.Views;

/// <summary>
/// Interaction logic for ConveyorSettings.xaml
/// </summary>
public partial class ConveyorSettings : UserControl
{
    /// <summary>
    /// Code-behind only builds the XAML tree; loading and saving live in ConveyorSettingsViewModel.
    /// </summary>
    public ConveyorSettings() {
        InitializeComponent();
    }
}
