/*
 * Code-behind that only loads the control's XAML-defined content and adds no logic.
 */
using System.Windows.Controls;

namespace SmartMail.Desktop.Views;

public partial class NavigationView : UserControl
{
    public NavigationView()
    {
        InitializeComponent();
    }
}
