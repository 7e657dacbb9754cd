using System.Windows.Controls;

namespace PelneDex.App.Views;

/// <summary>Code-behind of the About section view.</summary>
public partial class AboutView : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="AboutView" /> class.</summary>
    public AboutView()
    {
        // Loads the compiled XAML; the view has no logic of its own.
        InitializeComponent();
    }
}
