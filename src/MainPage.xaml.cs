/*
 * Page whose content comes entirely from its XAML markup.
 */
using Microsoft.Maui.Controls;

namespace PrivoLor
{
    public partial class MainPage : Microsoft.Maui.Controls.ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
