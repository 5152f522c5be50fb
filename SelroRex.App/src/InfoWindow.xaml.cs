/*
 * The about box. Its website link is opened by the main window, which handles the link's
 * RequestNavigate the same way as its own.
 */
using System.Windows;

namespace SelroRex.App;

/// <summary>The about box, with the program's version.</summary>
public partial class InfoWindow : Window
{
    public InfoWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + typeof(InfoWindow).Assembly.GetName().Version?.ToString(3);
    }
}
