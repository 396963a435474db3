/*
 * Window whose code only loads its XAML-defined layout when constructed.
 */
namespace SmartMail.Desktop.Windows;

public partial class AuditLogWindow : System.Windows.Window
{
    public AuditLogWindow()
    {
        this.InitializeComponent();
    }
}
