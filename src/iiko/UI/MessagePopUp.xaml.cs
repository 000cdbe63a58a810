/*
 * An information dialog with one message and an OK button that only closes the window and returns
 * nothing.
 */
using System.Windows;

namespace LormeDor.Payment.SailPlay.iiko.UI
{
    /// <summary>
    /// Interaction logic for MessagePopUp.xaml
    /// </summary>
    public partial class MessagePopUp : Window
    {
        public MessagePopUp(string message)
        {
            InitializeComponent();
            ShowInTaskbar = false;
            txtMessage.Text = message;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
