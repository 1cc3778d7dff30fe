/*
 * The application's start; App.xaml opens the main window.
 */
using System.Windows;

namespace BioSortAI;

/// <summary>BioSortAI's WPF application.</summary>
public partial class App : Application
{
}
