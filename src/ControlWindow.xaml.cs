/*
 * Operator panel that drives MainWindow.instance. It follows the main cue list's selection to keep
 * the label box, the previous/next buttons and the go-to spinner in step. It forwards navigation,
 * jumps and the panic toggle to the main window. Shortcut keys act on key-up and are swallowed on
 * key-down unless a text box or spinner has focus, where typing passes through. Closing only hides
 * the window unless exit is set, in which case the selection handler is detached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using Syncfusion.Windows.Shared;
using System.Windows.Threading;

namespace Supertitle {
    public partial class ControlWindow : Window {
        /// <summary>
        /// Set before a real shutdown; while false, closing hides the window so it can be shown
        /// again.
        /// </summary>
        public bool exit = false;
        public ControlWindow() {
            DataContext = MainWindow.instance;
            InitializeComponent();
            // Detached again in Window_Closing when exit is true.
            MainWindow.instance.cueEntryListBox.SelectionChanged += new SelectionChangedEventHandler(cueEntryListBox_SelectionChanged);
        }

        void cueEntryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (MainWindow.instance == null) {
                return;
            }
            ListBox lb = MainWindow.instance.cueEntryListBox;
            // Buttons follow the position: with 5 items and index 4 selected, previous is enabled
            // and next disabled.
            if (lb.SelectedIndex > -1) {
                CueEntry cueEntry = MainWindow.instance.selectedCueEntryControl.cueEntry;
                if(cueEntry != null) {
                    // Setting Text raises labelTextBox_TextChanged, which writes the same label
                    // back to the cue.
                    labelTextBox.Text = cueEntry.label;
                }
                previousButton.IsEnabled = (lb.SelectedIndex > 0);
                nextButton.IsEnabled = (lb.SelectedIndex < lb.Items.Count - 1);
            } else {
                previousButton.IsEnabled = false;
                nextButton.IsEnabled = false;
            }
            // The spinner is 1-based, with range 1..Count, or 0..0 for an empty list; a value left
            // outside that is moved to 1 or 0.
            gotoIndexUpDown.MinValue = lb.Items.Count > 0 ? 1 : 0;
            gotoIndexUpDown.MaxValue = lb.Items.Count;
            if ((lb.Items.Count > 0) && (gotoIndexUpDown.Value == 0))
                gotoIndexUpDown.Value = 1;
            if ((lb.Items.Count == 0) && (gotoIndexUpDown.Value > 0))
                gotoIndexUpDown.Value = 0;
        }

        /// <summary>
        /// Edits go straight to the selected cue's label, so each keystroke changes it.
        /// </summary>
        private void labelTextBox_TextChanged(object sender, TextChangedEventArgs e) {            
            CueEntry cueEntry = MainWindow.instance.selectedCueEntryControl.cueEntry;
            if (cueEntry != null) {
                cueEntry.label = labelTextBox.Text;
            }
        }

        private void previousButton_Click(object sender, RoutedEventArgs e) {
            MainWindow.instance.selectPrevious();
        }

        private void nextButton_Click(object sender, RoutedEventArgs e) {
            MainWindow.instance.selectNext();
        }

        private void panicToggleButton_Checked(object sender, RoutedEventArgs e) {
            MainWindow.instance.setContentVisible(false);
        }
        /// <summary>
        /// Marking B handled in the preview stage keeps it from reaching focused controls as input,
        /// except in a TextBoxAdv where it can be typed; the toggle itself happens in Window_KeyUp.
        /// </summary>
        private void PreviewKeyDown_Clicked(object sender, KeyEventArgs e) {
            if (e.Key == Key.B && (Keyboard.FocusedElement == null || !Keyboard.FocusedElement.GetType().Name.Equals("TextBoxAdv"))) {
                e.Handled = true;
            }
        }
        private void panicToggleButton_Unchecked(object sender, RoutedEventArgs e) {
            MainWindow.instance.setContentVisible(true);
        }

        private void gotoIndexButton_Click(object sender, RoutedEventArgs e) {
            if (gotoIndexUpDown.Value < 1)
                return;
            // Converts the 1-based spinner value to a list index, e.g. 3 → 2; values below 1, as
            // on an empty list, are ignored.
            int index = (int)gotoIndexUpDown.Value - 1;
            MainWindow.instance.gotoIndex(index);
        }

       

        private void gotoLabelButton_Click(object sender, RoutedEventArgs e) {
            string label = gotoLabelTextBox.Text;
            MainWindow.instance.gotoLabel(label);
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            // Position is saved on every close, whether the window is then hidden or really
            // closed.
            Supertitle.Properties.Settings.Default.ControlTop = this.Top;
            Supertitle.Properties.Settings.Default.ControlLeft = this.Left;
            Supertitle.Properties.Settings.Default.Save();
            if (!exit) {
                // Cancelling the close keeps the window object alive, and the main menu's check
                // mark is cleared to match.
                this.Hide();
                e.Cancel = true;
                MainWindow.instance.showControlsMenuItem.IsChecked = false;
            } else {
                // A new delegate for the same method and target compares equal, so this removes
                // the handler added in the constructor.
                MainWindow.instance.cueEntryListBox.SelectionChanged -= new SelectionChangedEventHandler(cueEntryListBox_SelectionChanged);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e) {
            // Key-downs are marked handled unless a text box or spinner has focus, where typing
            // must still work; the shortcuts themselves act in Window_KeyUp.
            if ((Keyboard.FocusedElement as TextBox != null) || (Keyboard.FocusedElement as UpDown) != null) {
                return;
            }
            e.Handled = true;
        }

        private void Window_KeyUp(object sender, KeyEventArgs e) {
            if ((Keyboard.FocusedElement as TextBox != null) || (Keyboard.FocusedElement as UpDown) != null) {
                return;
            }
            switch (e.Key) {
                case Key.Up:
                case Key.PageUp:
                    MainWindow.instance.selectPrevious();
                    e.Handled = true;
                    break;
                case Key.Down:
                case Key.PageDown:
                    MainWindow.instance.selectNext();
                    e.Handled = true;
                    break;
                case Key.B:
                    // B flips the panic button, whose Checked and Unchecked handlers hide or show
                    // content; the button then takes focus and a Click event is raised on it.
                    Keyboard.ClearFocus();
                    panicToggleButton.IsChecked = !panicToggleButton.IsChecked;
                    Keyboard.Focus(panicToggleButton);
                    panicToggleButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    e.Handled = true;
                    break;
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            // Clicking the window background takes focus from a text box or spinner, so the
            // shortcut keys work again.
            if ((Keyboard.FocusedElement as TextBox) != null || (Keyboard.FocusedElement as UpDown) != null) {
                Keyboard.ClearFocus();
                controlGrid.Focus();
            }
        }
    }

}
