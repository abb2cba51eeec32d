using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using PluginContracts;

namespace PluginSmartButton.UI;

/// <summary>
/// Small WPF panel for the Smart Button plugin.
/// Exposes an observable connection flag that the panel layout can bind to.
/// </summary>
[ObservableObject]
public partial class SmartButtonPanel : UserControl
{
    public SmartButtonPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Generates a public Connected property that raises PropertyChanged only when its value
    /// actually changes.
    /// </summary>
    [ObservableProperty]
    private bool _connected;
}
