/*
 * Takes the view model from DataContext, which must already be a ConveyorWindowViewModel after
 * InitializeComponent, and forwards the window's Loaded and Closed events to its commands, which
 * start and stop position polling.
 */
using HUD725FlashFunc.ViewModels;
using MahApps.Metro.Controls;

namespace HUD725FlashFunc.Views;

/// <summary>
/// Interaction logic for ConveyorWindow.xaml
/// </summary>
public partial class ConveyorWindow : MetroWindow
{
    public ConveyorWindow()  {
        InitializeComponent();
        var viewModel = (ConveyorWindowViewModel)DataContext;
        Loaded += (_, _) => viewModel.OnLoadedCommand.Execute();
        Closed += (_, _) => viewModel.OnClosedCommand.Execute();
    }
}
