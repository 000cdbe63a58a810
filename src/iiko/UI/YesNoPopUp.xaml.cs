/*
 * A confirmation dialog that shows a message and reports the choice through InputResult: true only
 * after OK, and false after Cancel or any other close.
 */
using System.Windows;

namespace LormeDor.Payment.SailPlay.iiko.UI
{
    /// <summary>
    /// Interaction logic for YesNoPopUp.xaml
    /// </summary>
    public partial class YesNoPopUp : Window
    {
        /// <summary>
        /// Starts as false, so closing the window without pressing a button counts as a no.
        /// </summary>
        private bool result = false;

        public YesNoPopUp(string message)
        {
            InitializeComponent();
            ShowInTaskbar = false;
            txtMessage.Text = message;
        }

        public bool InputResult
        {
            get
            {
                return result;
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            result = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            result = false;
            Close();
        }
    }
}
