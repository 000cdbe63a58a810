/*
 * A modal chooser that shows a message and one button for each option string. Through InputResult
 * it reports the zero-based index of the pressed option, or -1 after cancel or close.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LormeDor.Payment.SailPlay.iiko.UI
{
    /// <summary>
    /// Interaction logic for ChooserPopUp.xaml
    /// </summary>
    public partial class ChooserPopUp : Window
    {
        /// <summary>
        /// Stays -1 if the window closes without a button press, which reads the same as a cancel.
        /// </summary>
        private int result = -1;
        public List<ChooserOption> ButtonsList = new List<ChooserOption>();
        public ChooserPopUp(string message, List<string> options)
        {
            // Each option keeps its position in the input list, so for options "A" and "B",
            // pressing B gives 1.
            ButtonsList = options.Select((value, index) => new ChooserOption { Label = value, Index = index }).ToList();

            InitializeComponent();

            ic.ItemsSource = ButtonsList;
            ShowInTaskbar = false;

            txtMessage.Text = message;
            txtHeaderMessage.Text = null;
        }

        public int InputResult
        {
            get
            {
                return result;
            }

        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            result = -1;
            Close();
        }

        private void BtnChosen_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            // The cast expects the pressed button's DataContext to be the ChooserOption bound
            // through the items of ic.
            var variant = (ChooserOption)button.DataContext;
            result = variant.Index;
            Close();
        }

    }

    /// <summary>
    /// A value type that pairs a button label with its option's index.
    /// </summary>
    public struct ChooserOption
    {
        public string Label { get; set; }
        public int Index;
    }
}
