/*
 * Code-behind that only builds the control's XAML-defined UI and adds no further behavior.
 */
using System.Windows.Controls;

namespace SmartMail.Desktop.Views;

public partial class StyleProfileView : UserControl
{
    public StyleProfileView()
    {
        InitializeComponent();
    }
}
