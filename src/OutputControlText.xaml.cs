/*
 * Renders a text cue as two rich text boxes, one per language, each bound one-way to the cue's
 * text1 or text2 and laid out over a grid of five line rows. The opacity of both boxes is the
 * cue's brightness times the shared scale. The colour is this control's own colour when set,
 * otherwise the text colour setting. It is applied to the boxes' Foreground and to spans whose
 * font colour still equals lastTextColor. Handlers for the cue, the scale and the colour are
 * attached in Loaded and removed in Unloaded, and updateSettings and changeColor do nothing until
 * both boxes are loaded.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Syncfusion.Windows.Controls.RichTextBoxAdv;

namespace Supertitle
{
    /// <summary>
    /// Interaction logic for OutputControlText.xaml
    /// </summary>
    public partial class OutputControlText : OutputControl
    {
        /// <summary>
        /// Row definitions of the first and second language grids, indexed by line from 0 to 4;
        /// updateSettings changes only rows 1 to 4.
        /// </summary>
        private RowDefinition[] lineRowDefinitions1;
        private RowDefinition[] lineRowDefinitions2;
        /// <summary>
        /// Colour last written into the documents; a span is recoloured only while its font colour
        /// still equals this, so spans given another colour keep it.
        /// </summary>
        Color lastTextColor;

        public OutputControlText(CueEntryText cueEntry)
        {
            InitializeComponent();

            // Built after InitializeComponent so that the named row definitions already exist.
            lineRowDefinitions1 = new RowDefinition[] { line11RowDefinition, line21RowDefinition, line31RowDefinition, line41RowDefinition, line51RowDefinition };
            lineRowDefinitions2 = new RowDefinition[] { line12RowDefinition, line22RowDefinition, line32RowDefinition, line42RowDefinition, line52RowDefinition };

            changeDataBinding(cueEntry);

            // Brightness
            float brightness = cueEntry.brightness * brightnessScale / 100f;
            language1RichTextBox.Opacity = brightness;
            language2RichTextBox.Opacity = brightness;

            // Setting
            language1RichTextBox.LayoutType = LayoutType.Pages;
            // Font settings are copied only here; the updateSettings override below does not
            // reapply them.
            language1RichTextBox.FontFamily = SettingsWindow.font;
            language1RichTextBox.FontSize = SettingsWindow.fontSize;
            language1RichTextBox.FontStyle = SettingsWindow.fontStyle;
            language1RichTextBox.FontWeight = SettingsWindow.fontWeight;
            language1RichTextBox.Padding = new Thickness(0);
            language1RichTextBox.VerticalAlignment = VerticalAlignment.Bottom;
            language2RichTextBox.LayoutType = LayoutType.Pages;
            language2RichTextBox.FontFamily = SettingsWindow.font;
            language2RichTextBox.FontSize = SettingsWindow.fontSize;
            language2RichTextBox.FontStyle = SettingsWindow.fontStyle;
            language2RichTextBox.FontWeight = SettingsWindow.fontWeight;
            language2RichTextBox.Padding = new Thickness(0);

            // Workaround
            language1RichTextBox.Loaded += (object o, RoutedEventArgs args) =>
            {
                // updateSettings returns early until both boxes are loaded, so each box's Loaded
                // retries it; the call from whichever box loads last finds both loaded.
                updateSettings();
            };
            language2RichTextBox.Loaded += (object o, RoutedEventArgs args) =>
            {
                updateSettings();
            };
        }

        /// <summary>
        /// Moves the PropertyChanged handler from the previous cue to the new one, so an old cue no
        /// longer changes this control; before the control is loaded, Loaded subscribes it. A null
        /// cue detaches the handler and leaves both bindings without a source.
        /// </summary>
        public void changeDataBinding(CueEntryText cueEntry)
        {
            if(this.cueEntry != null){
                this.cueEntry.PropertyChanged -= cueEntryChanged;
            }

            this.cueEntry = cueEntry;

            if(cueEntry != null && IsLoaded){
                cueEntry.PropertyChanged += cueEntryChanged;
            }

            // OneWay bindings with an explicit Source, so text flows from the cue into the boxes
            // and edits in the boxes never write back to the cue.
            language1RichTextBox.SetBinding(SfRichTextBoxAdvExtension.XAMLTextProperty, new Binding("text1") { Source = cueEntry, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Top padding is the page spacing setting times 10; a spacing of 3 gives 30
            // device-independent units above the text.
            language1RichTextBox.Padding = new Thickness(0, SettingsWindow.pageSpacingTop * 10, 0, 0);
            language2RichTextBox.SetBinding(SfRichTextBoxAdvExtension.XAMLTextProperty, new Binding("text2") { Source = cueEntry, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            language2RichTextBox.Padding = new Thickness(0, SettingsWindow.pageSpacingTop * 10, 0, 0);

            changeBrightnessScale();
        }

        public void changeBrightnessScale()
        {
            if(cueEntry != null){
                float brightness = cueEntry.brightness * brightnessScale / 100f;
                language1RichTextBox.Opacity = brightness;
                language2RichTextBox.Opacity = brightness;
            }
        }

        public void changeColor()
        {
            // Both boxes must be loaded before their documents are walked; until then the later
            // box Loaded call to updateSettings applies the same colour.
            if (language1RichTextBox == null || !language1RichTextBox.IsLoaded || language2RichTextBox == null || !language2RichTextBox.IsLoaded)
            {
                return;
            }

            // A colour set on this control takes precedence over the text colour setting.
            Color newColor = color != null ? (Color)color : SettingsWindow.textColor;

            SolidColorBrush brush = new SolidColorBrush(newColor);

            language1RichTextBox.Foreground = brush;
            language2RichTextBox.Foreground = brush;

            // Only paragraphs directly in the first section, and spans directly in them, are
            // visited. A span whose colour equals lastTextColor takes the new colour. For example,
            // with lastTextColor white and a change to yellow, white spans turn yellow and a red
            // span stays red.
            foreach (var block in language1RichTextBox.Document.Sections.First().Blocks)
            {
                if (block is ParagraphAdv)
                {
                    foreach (var inline in (block as ParagraphAdv).Inlines)
                    {
                        if (inline is SpanAdv)
                        {
                            SpanAdv span = inline as SpanAdv;
                            if (span.CharacterFormat.FontColor == lastTextColor)
                            {
                                span.CharacterFormat.FontColor = newColor;
                            }
                        }
                    }
                }
            }

            foreach (var block in language2RichTextBox.Document.Sections.First().Blocks)
            {
                if (block is ParagraphAdv)
                {
                    foreach (var inline in (block as ParagraphAdv).Inlines)
                    {
                        if (inline is SpanAdv)
                        {
                            SpanAdv span = inline as SpanAdv;
                            if (span.CharacterFormat.FontColor == lastTextColor)
                            {
                                span.CharacterFormat.FontColor = newColor;
                            }
                        }
                    }
                }
            }

            // Recorded so that the next change finds the spans that were just recoloured.
            lastTextColor = newColor;
        }

        private void OutputControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Set before changeColor, so spans in the setting's text colour count as carrying the
            // current colour and are recoloured.
            lastTextColor = SettingsWindow.textColor;

            changeBrightnessScale();
            changeColor();

            // Change Subscription
            if (cueEntry != null)
            {
                cueEntry.PropertyChanged += cueEntryChanged;
            }

            brightnessScaleChanged += changeBrightnessScale;
            colorChanged += changeColor;
        }

        private void OutputControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Change Subscription
            if (cueEntry != null)
            {
                cueEntry.PropertyChanged -= cueEntryChanged;
            }

            brightnessScaleChanged -= changeBrightnessScale;
            colorChanged -= changeColor;
        }

        public void cueEntryChanged(object sender, PropertyChangedEventArgs e)
        {
            // A brightness change recomputes the opacity, and a text change resets the page margin
            // of the first section to zero in the box that shows that text.
            if (e.PropertyName == "brightness")
            {
                changeBrightnessScale();
            }

            else if (e.PropertyName == "text1")
            {
                language1RichTextBox.Document.Sections.First().SectionFormat.PageMargin = new Thickness(0);
            }

            else if (e.PropertyName == "text2")
            {
                language2RichTextBox.Document.Sections.First().SectionFormat.PageMargin = new Thickness(0);
            }
        }

        public override void updateSettings()
        {
            if (language1RichTextBox == null || !language1RichTextBox.IsLoaded || language2RichTextBox == null || !language2RichTextBox.IsLoaded)
            {
                return;
            }

            // Rows
            for (int i = 1; i < lineRowDefinitions1.Length; i++)
            {
                // Row 0 is never changed, and row i keeps one star while i is below the line
                // count. With 3 lines, rows 1 and 2 keep one star each and rows 3 and 4 collapse
                // to zero height.
                bool visible = i < SettingsWindow.lines;
                lineRowDefinitions1[i].Height = new GridLength(visible ? 1 : 0, GridUnitType.Star);
                lineRowDefinitions2[i].Height = new GridLength(visible ? 1 : 0, GridUnitType.Star);
            }

            // Padding is reapplied here because changeDataBinding sets it only when the cue
            // changes.
            language1RichTextBox.Padding = new Thickness(0, SettingsWindow.pageSpacingTop * 10, 0, 0);
            language2RichTextBox.Padding = new Thickness(0, SettingsWindow.pageSpacingTop * 10, 0, 0);

            // The colour pass below repeats changeColor, so a change to the text colour setting
            // also reaches the documents.
            Color newColor = color != null ? (Color)color : SettingsWindow.textColor;

            SolidColorBrush brush = new SolidColorBrush(newColor);

            language1RichTextBox.Foreground = brush;
            language2RichTextBox.Foreground = brush;

            foreach (var block in language1RichTextBox.Document.Sections.First().Blocks)
            {
                if (block is ParagraphAdv)
                {
                    foreach (var inline in (block as ParagraphAdv).Inlines)
                    {
                        if (inline is SpanAdv)
                        {
                            SpanAdv span = inline as SpanAdv;
                            if (span.CharacterFormat.FontColor == lastTextColor)
                            {
                                span.CharacterFormat.FontColor = newColor;
                            }
                        }
                    }
                }
            }

            foreach (var block in language2RichTextBox.Document.Sections.First().Blocks)
            {
                if (block is ParagraphAdv)
                {
                    foreach (var inline in (block as ParagraphAdv).Inlines)
                    {
                        if (inline is SpanAdv)
                        {
                            SpanAdv span = inline as SpanAdv;
                            if (span.CharacterFormat.FontColor == lastTextColor)
                            {
                                span.CharacterFormat.FontColor = newColor;
                            }
                        }
                    }
                }
            }

            lastTextColor = newColor;
        }
    }
}
