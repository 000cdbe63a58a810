/*
 * An on-screen keypad dialog that collects digits into currentNumber and shows them after a fixed
 * prefix in PinBox. Digit keys append a digit, Backspace drops the last one and Clear empties the
 * entry. Each change rewrites PinBox, and its TextChanged handler then updates the keys. In Phone
 * style the prefix is "+7" and the limit is ten digits. Otherwise there is no prefix and the limit
 * is six or the value passed in. InputResult returns the prefix plus the digits.
 */
using System.Windows;
using System.Windows.Controls;

namespace LormeDor.Payment.SailPlay.iiko.UI
{
    /// <summary>
    /// Interaction logic for NumericPopUp.xaml
    /// </summary>
    public partial class NumericPopUp : Window
    {
        /// <summary>
        /// Holds the digits typed so far, without the prefix. Its length is what gets compared with
        /// maxLength.
        /// </summary>
        private string currentNumber = "";

        /// <summary>
        /// A prefix shown before the digits and returned by InputResult. Backspace and Clear never
        /// remove it.
        /// </summary>
        private string mask = "";
        private int maxLength = 6;

        private NumericPopupStyle style;

        public NumericPopUp(string message, NumericPopupStyle style = NumericPopupStyle.Numbers)
        {
            this.style = style;

            // For a phone number, ten digits follow the "+7" prefix, so a full entry is twelve
            // characters long.
            if (style == NumericPopupStyle.Phone) {
             mask = "+7";
                maxLength = 10;
            }

            InitializeComponent();
            ShowInTaskbar = false;

            PinBox.Text = mask;
            messageBlock.Text = message;
        }

        /// <summary>
        /// A plain-digit keypad with a limit chosen by the caller and no prefix.
        /// </summary>
        public NumericPopUp(string message, int maxLength)
        {
            style = NumericPopupStyle.Numbers;
            this.maxLength = maxLength;
            InitializeComponent();
            ShowInTaskbar = false;

            PinBox.Text = mask;
            messageBlock.Text = message;
        }

        private void button_Continue_Click(object sender, RoutedEventArgs e)
        {
            // Only Continue sets DialogResult to true. If the window closes any other way, the
            // result stays unset and ShowDialog returns false.
            DialogResult = true;
            Close();
        }

        public string InputResult
        {
            get
            {
                // Includes the prefix, so "+7" and ten typed digits give a twelve-character
                // string.
                return mask + currentNumber;
            }
        }

        private void button_1_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "1";
            PinBox.Text = mask + currentNumber;
        }

        private void button_2_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "2";
            PinBox.Text = mask + currentNumber;
        }

        private void button_3_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "3";
            PinBox.Text = mask + currentNumber;
        }

        private void button_4_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "4";
            PinBox.Text = mask + currentNumber;
        }

        private void button_5_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "5";
            PinBox.Text = mask + currentNumber;
        }

        private void button_6_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "6";
            PinBox.Text = mask + currentNumber;
        }

        private void button_7_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "7";
            PinBox.Text = mask + currentNumber;
        }

        private void button_8_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "8";
            PinBox.Text = mask + currentNumber;
        }

        private void button_9_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "9";
            PinBox.Text = mask + currentNumber;
        }

        private void button_0_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = currentNumber + "0";
            PinBox.Text = mask + currentNumber;
        }

        private void button_Backspace_Click(object sender, RoutedEventArgs e)
        {
            // Backspace is disabled while currentNumber is empty, which keeps Remove from being
            // called with index -1.
            currentNumber = currentNumber.Remove(currentNumber.Length - 1);
            PinBox.Text = mask + currentNumber;
        }

        private void button_Clear_Click(object sender, RoutedEventArgs e)
        {
            currentNumber = "";
            PinBox.Text = mask + currentNumber;
        }

        /// <summary>
        /// Runs after each text change. At maxLength all ten digit keys are turned off, and below
        /// it they are turned back on, so the entry cannot grow past the limit.
        /// </summary>
        private void PinBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (currentNumber.Length == maxLength)
            {
                button_1.IsEnabled = false;
                button_2.IsEnabled = false;
                button_3.IsEnabled = false;
                button_4.IsEnabled = false;
                button_5.IsEnabled = false;
                button_6.IsEnabled = false;
                button_7.IsEnabled = false;
                button_8.IsEnabled = false;
                button_9.IsEnabled = false;
                button_0.IsEnabled = false;
            }
            else
            {
                button_1.IsEnabled = true;
                button_2.IsEnabled = true;
                button_3.IsEnabled = true;
                button_4.IsEnabled = true;
                button_5.IsEnabled = true;
                button_6.IsEnabled = true;
                button_7.IsEnabled = true;
                button_8.IsEnabled = true;
                button_9.IsEnabled = true;
                button_0.IsEnabled = true;
            }

            // Backspace is enabled only when at least one digit follows the prefix.
            if (currentNumber.Length > 0)
            {
                button_Backspace.IsEnabled = true;
            }
            else
            {
                button_Backspace.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Chooses the keypad mode: Phone adds the "+7" prefix and a ten-digit limit, while Numbers
    /// keeps the six-digit default with no prefix.
    /// </summary>
    public enum NumericPopupStyle
    {
        Numbers,
        Phone
    }
}
