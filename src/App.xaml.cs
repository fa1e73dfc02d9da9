/*
 * Creates the root page whenever the application object is constructed.
 */
using Microsoft.Maui.Controls;

namespace PrivoLor
{
    public partial class App : Microsoft.Maui.Controls.Application
    {
        public App()
        {
            InitializeComponent();
            MainPage = new MainPage();
        }
    }
}
