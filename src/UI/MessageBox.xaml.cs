/*
 * Window showing a given message, hidden from the taskbar, that closes when OK is clicked.
 */
using System.Windows;

namespace LormeDor.Payment.SailPlay.UI
{
	/// <summary>
	/// Interaction logic for MessageBox.xaml
	/// </summary>
	public partial class MessageBox : Window
	{
        public MessageBox(string message)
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
