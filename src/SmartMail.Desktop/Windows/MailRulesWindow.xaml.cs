/*
 * Window whose code only loads its XAML-defined layout when constructed.
 */
using System.Windows;
using SmartMail.Desktop.ViewModels;

namespace SmartMail.Desktop.Windows;

public partial class MailRulesWindow : Window
{
    public MailRulesWindow()
    {
        InitializeComponent();
    }
}
