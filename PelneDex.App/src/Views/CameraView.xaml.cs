using System.Windows.Controls;

namespace PelneDex.App.Views;

/// <summary>Code-behind of the Camera section view.</summary>
public partial class CameraView : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="CameraView" /> class.</summary>
    public CameraView()
    {
        // Loads the compiled XAML; the view has no logic of its own.
        InitializeComponent();
    }
}
