/*
 * Shows an image cue in a media element whose opacity is the cue's brightness times the shared
 * brightness scale. The cue serves as DataContext and as the source of PropertyChanged events.
 * While the control is loaded, a brightness change on the cue or a change of the scale recomputes
 * the opacity. Handlers are attached in Loaded and removed in Unloaded, and changeDataBinding
 * swaps the cue in between.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Supertitle
{
    /// <summary>
    /// Interaction logic for OutputControlImage.xaml
    /// </summary>
    public partial class OutputControlImage : OutputControl
    {
        public OutputControlImage(CueEntryImage cueEntry)
        {
            InitializeComponent();

            this.cueEntry = cueEntry;
            DataContext = cueEntry;

            // Brightness
            imageMediaElement.Opacity = cueEntry.brightness * brightnessScale / 100f;
        }

        /// <summary>
        /// Moves the brightness handler from the previous cue to the new one; before the control is
        /// loaded, Loaded subscribes it. A null cue leaves DataContext empty and nothing subscribed.
        /// </summary>
        public void changeDataBinding(CueEntryImage cueEntry)
        {
            if (this.cueEntry != null)
            {
                this.cueEntry.PropertyChanged -= brightnessChanged;
            }

            this.cueEntry = cueEntry;
            DataContext = cueEntry;

            // Subscribing is skipped while not loaded because Loaded subscribes; doing both would
            // attach the handler twice.
            if (cueEntry != null && IsLoaded)
            {
                cueEntry.PropertyChanged += brightnessChanged;
            }

            changeBrightnessScale();
        }

        public void changeBrightnessScale()
        {
            if (cueEntry != null)
            {
                // Opacity is brightness × scale / 100, so a brightness of 50 with a scale of 1
                // gives 0.5. A null cue leaves the last opacity in place.
                imageMediaElement.Opacity = cueEntry.brightness * brightnessScale / 100f;
            }
        }

        public void brightnessChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "brightness")
            {
                changeBrightnessScale();
            }
        }

        private void OutputControl_Loaded(object sender, RoutedEventArgs e)
        {
            changeBrightnessScale();

            // Change Subscription
            if (cueEntry != null)
            {
                cueEntry.PropertyChanged += brightnessChanged;
            }

            brightnessScaleChanged += changeBrightnessScale;
        }

        private void OutputControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Change Subscription
            if (cueEntry != null)
            {
                cueEntry.PropertyChanged -= brightnessChanged;
            }

            brightnessScaleChanged -= changeBrightnessScale;
        }
    }
}
