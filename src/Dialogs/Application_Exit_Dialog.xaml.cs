/*
 * Asks whether to quit: Show fades this control in, Yes shuts down the whole application through
 * Application.Current, and No fades the control out again, leaving the application running.
 */
using System.Windows;
using System.Windows.Controls;
using Dalnerex.Library;

namespace Dalnerex.Dialogs
{
    public partial class Application_Exit_Dialog : UserControl
    {
        public Application_Exit_Dialog()
        {
            InitializeComponent();
        }

        public void Show()
        {
            Animations.FadeIn(this, 150);
        }

        private void ButtonYes_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void ButtonNo_Click(object sender, RoutedEventArgs e)
        {
            Animations.FadeOut(this, 150);
        }
    }
}
