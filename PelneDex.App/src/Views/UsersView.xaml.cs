/*
 * Code-behind for the users view, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PelneDex.App.Views
{
    public partial class UsersView : UserControl
    {
        public UsersView() => InitializeComponent();
    }
}
