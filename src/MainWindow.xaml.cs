/*
 * The main window: sets its view model and disposes it, with the loaded engine, on close.
 */
using System.Windows;
using BioSortAI.ViewModels;

namespace BioSortAI;

/// <summary>The one window; everything on it is bound to <see cref="BioSortViewModel"/>.</summary>
public partial class MainWindow : Window
{
    private readonly BioSortViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        Closed += (_, _) => _viewModel.Dispose();
    }
}
