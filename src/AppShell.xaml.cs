/*
 * Shell root of the app; its constructor only loads the XAML-defined layout.
 */
using NorsaDex.Views;
using Xamarin.Forms;

namespace NorsaDex
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
