using System.Windows;

namespace EvmeZa
{
    /// <summary>
    /// Interaction logic for SplashWindow.xaml
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            // Loads the markup layout; without it the window shows nothing.
            InitializeComponent();
        }
    }
}
