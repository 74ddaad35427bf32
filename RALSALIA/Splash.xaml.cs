/*
 * Defines a WPF window whose constructor only loads its XAML-defined content.
 */
using System.Windows;

namespace RALSALIA
{
    public partial class Splash : Window
    {
        public Splash()
        {
            InitializeComponent();
        }
    }
}
