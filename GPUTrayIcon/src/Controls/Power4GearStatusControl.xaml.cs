using System.Windows;
using System.Windows.Controls;

namespace GPUTrayIcon.Controls
{
    /// <summary>
    /// An on/off switch. A click by the user flips it and raises Power4GearChangeEvent; setting
    /// Power4GearON from code only changes what it shows and raises nothing.
    /// </summary>
    public partial class Power4GearStatusControl : UserControl
    {
        /// <summary>
        /// The switch's width, which App.SwitchButtonWidth gives as well.
        /// </summary>
        public const double SwitchButtonWidth = 60;

        public delegate void Power4GearChangeHandler();
        public event Power4GearChangeHandler Power4GearChangeEvent;

        public Power4GearStatusControl()
        {
            InitializeComponent();
        }

        public bool Power4GearON
        {
            get { return toggleButtonSwitch.IsChecked == true; }
            set
            {
                toggleButtonSwitch.IsChecked = value;
                toggleButtonSwitch.Content = value ? "ON" : "OFF";
            }
        }

        void toggleButtonSwitch_Click(object sender, RoutedEventArgs e)
        {
            // The toggle button has already flipped IsChecked; this shows it and tells the window.
            Power4GearON = toggleButtonSwitch.IsChecked == true;
            Power4GearChangeHandler handler = Power4GearChangeEvent;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
