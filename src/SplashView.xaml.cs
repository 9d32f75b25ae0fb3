/*
 * Splash window shown while setup files are extracted and while msiexec is starting.
 */
using System.Windows;
using System.Windows.Controls;

namespace caltevia.empower.Installer.Bundle
{
    /// <summary>
    /// Interaction logic for SplashView.xaml
    /// </summary>

    public partial class SplashView : Window
    {
        public SplashView()
        {
            InitializeComponent();
            
        }
    }
}
