/*
 * Holds the subtitle display and DMX settings as static fields shared across the program, and
 * shows a dialog for editing them. The constructor copies each static value into its control. The
 * apply and OK handlers copy the controls back, so the values outlive the window and any later
 * window reads them. Apply then calls updateSettings on the owning window and its outputs, after
 * every static has been written. OK ends the dialog with a true result and cancel with false,
 * while brightness and language are also stored as soon as their drop-downs close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing.Text;
using Syncfusion.Windows.Shared;

namespace Supertitle
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public static bool labelLocked = false;

        /// <summary>
        /// Built once, when the class is first used; the default font is whichever family comes
        /// first in this machine's installed collection, so it differs between computers.
        /// </summary>
        static InstalledFontCollection fontCollection = new InstalledFontCollection();
        public static FontFamily font = new FontFamily(fontCollection.Families[0].Name);
        public static int fontSize = 18;
        public static double pageSpacingTop = 1.0;
        public static double lineSpacing = 1.0;
        public static FontWeight fontWeight = FontWeights.Normal;
        public static FontStyle fontStyle = FontStyles.Normal;
        public static TextAlignment textAlignment = TextAlignment.Center;
        public static Color textColor = Colors.White;
        public static Transition defaultTransition = Transition.V;
        public static double defaultTransitionTime = 1.0;
        public static byte defaultBrightness = 100;
        public static int defaultLanguageIndex = 0;
        public static int lines = 2;
        /// <summary>
        /// Each of the three DMX universes starts at -1, while every channel starts at 0.
        /// </summary>
        public static int dmxBrightnessUniverse = -1;
        public static int dmxBrightnessChannel = 0;
        public static int dmxRGBUniverse = -1;
        public static int dmxRedChannel = 0;
        public static int dmxGreenChannel = 0;
        public static int dmxBlueChannel = 0;
        public static int dmxControlUniverse = -1;
        public static int dmxPreviousChannel = 0;
        public static int dmxNextChannel = 0;
        public static int dmxStartChannel = 0;
        
        /// <summary>
        /// Both folders start at the application's base directory, and nothing in this class
        /// changes them.
        /// </summary>
        public static string lastSaveFolder = AppDomain.CurrentDomain.BaseDirectory;
        public static string lastOpenFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The spacing steps on offer; the starting lineSpacing and pageSpacingTop of 1.0 appear in
        /// both lists.
        /// </summary>
        public static double[] lineSpacingValues { get; } = new double[] { 1.0, 1.1, 1.2, 1.3, 1.4, 1.5, 1.6, 1.7, 1.8, 1.9, 2.0 };
        public static double[] topSpacingValues { get; } = new double[] { 0.0, 0.25, 0.5, 0.75, 1.0, 1.1, 1.2, 1.3, 1.4, 1.5, 1.6, 1.7, 1.8, 1.9, 2.0 };

        /// <summary>
        /// An instance property, unlike the spacing lists: eighteen times from 0 to 5, in tenths up
        /// to 1, then in quarters and whole steps.
        /// </summary>
        public double[] transitionTimes { get; } = new double[] {0,0.1,0.2,0.3,0.4,0.5,0.6,0.7,0.8,0.9,1.0,1.25,1.5,1.75,2.0,3.0,4.0,5.0 };

        /// <summary>
        /// Opaque grey, with alpha 255 and 96 for each of red, green and blue.
        /// </summary>
        public static SolidColorBrush matrixElementBrush = new SolidColorBrush(Color.FromArgb(255, 96, 96, 96));

        /// <summary>
        /// In this window the flag only decides whether the password box is enabled.
        /// </summary>
        public static bool passwordRequired = false;
        // The encryption of an empty password under the settings key.
        public static string passwordString = "6cnFIqfLqecUXgk6KsDcDv==";


        /// <summary>
        /// Loads the controls from the statics, so reopening the dialog shows the last applied
        /// values.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            // Sorting comes before Distinct, and LINQ's Distinct keeps first-seen order, so the
            // list stays alphabetical with repeated names removed; the current font is then
            // selected by its name string.
            fontComboBox.ItemsSource = fontCollection.Families.OrderBy(fontFamily => fontFamily.Name).Select(x => x.Name).Distinct();
            fontComboBox.SelectedItem = font.Source;
            sizeComboBox.SelectedItem = fontSize;
            PageSpacingTopComboBox.SelectedItem = pageSpacingTop;
            LineSpacingComboBox.SelectedItem = lineSpacing;
            boldCheckBox.IsChecked = fontWeight == FontWeights.Bold;
            italicCheckBox.IsChecked = fontStyle == FontStyles.Italic;
            // The enum value is used as a list index, so the combo's items must follow
            // TextAlignment order (Left 0, Right 1, Center 2, Justify 3); the default Center
            // selects index 2.
            textAlignmentComboBox.SelectedIndex =(int) textAlignment;
            textColorPicker.Color = textColor;
            // The picker's language is always "de", whatever UI language is selected.
            textColorPicker.Language = System.Windows.Markup.XmlLanguage.GetLanguage("de");
            transitionComboBox.SelectedItem = defaultTransition;
            // The stored time goes through doubleToDoubleTime.Convert so it matches the combo's
            // items; the apply and OK handlers turn the selection back with ConvertBack.
            transitionTimeComboBox.SelectedItem = Converters.doubleToDoubleTime.Convert(defaultTransitionTime, typeof(string),null,null);
            // The byte is widened to int because a boxed byte 100 is not Equal to a boxed int 100,
            // and the combo's items are compared as int.
            brightnessComboBox.SelectedItem = (int)defaultBrightness;
            languageComboBox.SelectedIndex = defaultLanguageIndex;
            linesSlider.Value = lines;
            dmxBrightnessUniverseUpDown.Value = dmxBrightnessUniverse;
            dmxBrightnessChannelUpDown.Value = dmxBrightnessChannel;
            dmxRGBUniverseUpDown.Value = dmxRGBUniverse;
            dmxRedChannelUpDown.Value = dmxRedChannel;
            dmxGreenChannelUpDown.Value = dmxGreenChannel;
            dmxBlueChannelUpDown.Value = dmxBlueChannel;
            dmxControlUniverseUpDown.Value = dmxControlUniverse;
            dmxPreviousChannelUpDown.Value = dmxPreviousChannel;
            dmxNextChannelUpDown.Value = dmxNextChannel;
            dmxStartChannelUpDown.Value = dmxStartChannel;
            passwordCheckBox.IsChecked = passwordRequired;
            passwordBox.IsEnabled = passwordRequired;
            // The stored string is decrypted with the same key that apply and OK use to encrypt
            // it, so the box shows the password as last saved.
            passwordBox.Password = Encryption.decrypt(passwordString, "ENCRYPTION_KEY_PLACEHOLDER");

            
        }
        /// <summary>
        /// Collapsed also removes the panel's layout space, so the rest of the dialog closes up.
        /// </summary>
        public void hideLineOption()
        {
            linePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Writes every control back into the statics, then tells the owner and its outputs to
        /// refresh, leaving the dialog open.
        /// </summary>
        private void applyButton_Click(object sender, RoutedEventArgs e)
        {
           font = new FontFamily(fontComboBox.SelectedItem.ToString());
            fontSize = (int)sizeComboBox.SelectedItem;
            pageSpacingTop = (double)PageSpacingTopComboBox.SelectedItem;
            lineSpacing = (double)LineSpacingComboBox.SelectedItem;
            fontWeight = boldCheckBox.IsChecked.Value ? FontWeights.Bold : FontWeights.Normal;
            fontStyle = italicCheckBox.IsChecked.Value ? FontStyles.Italic : FontStyles.Normal;
            textAlignment = (TextAlignment)textAlignmentComboBox.SelectedIndex;
            textColor = textColorPicker.Color;
            defaultTransition = (Transition)transitionComboBox.SelectedItem;
            // The selection must first be unboxed as int, since unboxing an int straight to byte
            // throws InvalidCastException; only then is it narrowed to byte.
            defaultBrightness =(byte) (int)brightnessComboBox.SelectedItem;
            defaultTransitionTime = (double)Converters.doubleToDoubleTime.ConvertBack(transitionTimeComboBox.SelectedItem, typeof(int), null, null);
            defaultLanguageIndex = languageComboBox.SelectedIndex;
            lines = (int)linesSlider.Value;
            // The up-down Value is nullable and is unwrapped with .Value; the int cast drops any
            // fraction, so 3.7 becomes 3.
            dmxBrightnessUniverse = (int)dmxBrightnessUniverseUpDown.Value.Value;
            dmxBrightnessChannel = (int)dmxBrightnessChannelUpDown.Value.Value;
            dmxRGBUniverse = (int)dmxRGBUniverseUpDown.Value.Value;
            dmxRedChannel = (int)dmxRedChannelUpDown.Value.Value;
            dmxGreenChannel = (int)dmxGreenChannelUpDown.Value.Value;
            dmxBlueChannel = (int)dmxBlueChannelUpDown.Value.Value;
            dmxControlUniverse = (int)dmxControlUniverseUpDown.Value.Value;
            dmxPreviousChannel = (int)dmxPreviousChannelUpDown.Value.Value;
            dmxNextChannel = (int)dmxNextChannelUpDown.Value.Value;
            dmxStartChannel = (int)dmxStartChannelUpDown.Value.Value;
            passwordRequired = passwordCheckBox.IsChecked.Value;
            // Encrypted whether or not a password is required, so passwordString always follows
            // the box's current text.
            passwordString = Encryption.encrypt(passwordBox.Password, "ENCRYPTION_KEY_PLACEHOLDER");

            // The exact-type test matches only MainWindow itself, not a subclass; the two owner
            // checks are separate ifs.
            if ( Owner.GetType() == typeof(MainWindow))
            {
                MainWindow owner = (MainWindow)Owner;
                foreach( CueEntryControl cueEntryControl in owner.cueEntryControls)
                {
                    cueEntryControl.updateSettings();
                }
                // The outputs list may hold null slots, and a slot's output may be null; both are
                // skipped.
                foreach (MainWindow.MatrixWindow matrixWindow in owner.outputs)
                {
                    if(matrixWindow !=  null && matrixWindow.output != null)
                    {
                        matrixWindow.output.updateSettings();
                    }
                }
               
            }
            // Here the owner refreshes itself before its non-null output windows.
            if (Owner.GetType() == typeof(TextFormatterWindow))
            {
                TextFormatterWindow owner = (TextFormatterWindow)Owner;
                owner.updateSettings();
                foreach (OutputWindow outputWindow in owner.outputs)
                {
                    if (outputWindow != null)
                    {
                        outputWindow.updateSettings();
                    }
                }

            }

        }

        /// <summary>
        /// Stores the same values as apply but notifies no window; setting DialogResult closes the
        /// dialog and needs it to have been opened with ShowDialog.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            font = new FontFamily(fontComboBox.SelectedItem.ToString());
            fontSize = (int)sizeComboBox.SelectedItem;
            pageSpacingTop = (double)PageSpacingTopComboBox.SelectedItem;
            lineSpacing = (double)LineSpacingComboBox.SelectedItem;
            fontWeight = boldCheckBox.IsChecked.Value ? FontWeights.Bold : FontWeights.Normal;
            fontStyle = italicCheckBox.IsChecked.Value ? FontStyles.Italic : FontStyles.Normal;
            textAlignment = (TextAlignment)textAlignmentComboBox.SelectedIndex;
            textColor = textColorPicker.Color;
            defaultTransition = (Transition)transitionComboBox.SelectedItem;
            defaultBrightness = (byte)(int)brightnessComboBox.SelectedItem;
            defaultTransitionTime = (double)Converters.doubleToDoubleTime.ConvertBack(transitionTimeComboBox.SelectedItem, typeof(int), null, null);
            defaultLanguageIndex = languageComboBox.SelectedIndex;
            lines = (int)linesSlider.Value;
            dmxBrightnessUniverse = (int)dmxBrightnessUniverseUpDown.Value.Value;
            dmxBrightnessChannel = (int)dmxBrightnessChannelUpDown.Value.Value;
            dmxRGBUniverse = (int)dmxRGBUniverseUpDown.Value.Value;
            dmxRedChannel = (int)dmxRedChannelUpDown.Value.Value;
            dmxGreenChannel = (int)dmxGreenChannelUpDown.Value.Value;
            dmxBlueChannel = (int)dmxBlueChannelUpDown.Value.Value;
            dmxControlUniverse = (int)dmxControlUniverseUpDown.Value.Value;
            dmxPreviousChannel = (int)dmxPreviousChannelUpDown.Value.Value;
            dmxNextChannel = (int)dmxNextChannelUpDown.Value.Value;
            dmxStartChannel = (int)dmxStartChannelUpDown.Value.Value;
            passwordRequired = passwordCheckBox.IsChecked.Value;
            passwordString = Encryption.encrypt(passwordBox.Password, "ENCRYPTION_KEY_PLACEHOLDER");

            this.DialogResult = true;

        }

        /// <summary>
        /// Leaves the statics alone, but brightness and language already stored by their drop-down
        /// handlers stay changed.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

       
        /// <summary>
        /// Unchecking disables the box but keeps its text, which apply and OK still encrypt.
        /// </summary>
        private void passwordCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            passwordBox.IsEnabled = false;
        }

        private void passwordCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            passwordBox.IsEnabled = true;
        }

        /// <summary>
        /// Hook run after a language change from the drop-down; if it is unset, the
        /// null-conditional call does nothing.
        /// </summary>
        public static Action titleUpdate;

        /// <summary>
        /// Maps a language index to a name with getLanguageName and switches the culture; it
        /// neither stores defaultLanguageIndex nor runs titleUpdate.
        /// </summary>
        public static void updateLanguage(int language)
        {
            string languageName = Converters.getLanguageName(language);
            App.SelectCulture(languageName);
            
        }

        /// <summary>
        /// Stored the moment the drop-down closes, ahead of apply or OK, so cancel does not undo
        /// it.
        /// </summary>
        private void ComboBox_Brightness_DropDownClosed(object sender, EventArgs e)
        {
            defaultBrightness = (byte)(int)brightnessComboBox.SelectedItem;
        }

        /// <summary>
        /// Takes the name from the selected item with getLanguageString, stores the index, switches
        /// the culture and only then runs titleUpdate, so the refreshed title uses the new culture.
        /// </summary>
        private void ComboBox_Language_DropDownClosed(object sender, EventArgs e)
        {
            string languageName = Converters.getLanguageString(languageComboBox.SelectedItem);
            defaultLanguageIndex = languageComboBox.SelectedIndex;
            App.SelectCulture(languageName);
            titleUpdate?.Invoke();
        }
    }
}
