/*
 * Edits one text cue in two languages, using two rich text boxes that are built when the control
 * first loads and bound two-way to the cue's text1 and text2. The Loaded handler creates the
 * boxes, loads the stored RTF into them, binds them and hooks each box's own Loaded event to
 * updateSettings. updateSettings then applies the global SettingsWindow formatting, but only once
 * both boxes are loaded. adjustDisplay stores the display properties, shows or collapses each
 * language column and resizes the boxes; the Loaded handler and updateSettings repeat the same
 * size calculation from the stored displayProperties field. Unloading disposes both boxes and
 * calls releaseMemory, whose static flags merge overlapping requests into forced garbage
 * collections queued on the dispatcher.
 */
using Syncfusion.Windows.Controls.RichTextBoxAdv;
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Syncfusion.Windows.Shared;
using Microsoft.Win32;

namespace Supertitle
{
    /// <summary>
    /// Interaction logic for CueEntryControlText.xaml
    /// </summary>
    public partial class CueEntryControlText : CueEntryControl
    {
        /// <summary>
        /// Snapshot of the formatting values last applied. They are seeded from SettingsWindow in
        /// the constructor, and all except page spacing and line spacing are refreshed at the end
        /// of updateSettings.
        /// </summary>
        private System.Windows.Media.FontFamily lastFontFamily;
        private int lastFontSize;
        private double lastPageSpacingTop;
        private double lastLineSpacing;
        private bool lastItalic, lastBold;
        private TextAlignment lastTextAlignment;
        private Color lastTextColor;

        /// <summary>
        /// Starts as a default instance so the size calculation in the Loaded handler and
        /// updateSettings has something to read before adjustDisplay is first called; adjustDisplay
        /// replaces it.
        /// </summary>
        private MainWindow.DisplayProperties displayProperties = new MainWindow.DisplayProperties();
        /// <summary>
        /// Created in CueEntryControl_Loaded and set back to null in CueEntryControl_Unloaded, so
        /// every other member checks it for null before use.
        /// </summary>
        public SfRichTextBoxAdvExtension language1RichTextBox;
        public SfRichTextBoxAdvExtension language2RichTextBox;

        public CueEntryControlText(CueEntryText cueEntry)
        {
            this.InitializeComponent();
            this.cueEntry = cueEntry;
            // The XAML bindings on this control resolve against the cue entry itself.
            this.DataContext = cueEntry;

            lastTextAlignment = SettingsWindow.textAlignment;
            lastFontFamily = SettingsWindow.font;
            lastFontSize = SettingsWindow.fontSize;
            lastPageSpacingTop = SettingsWindow.pageSpacingTop;
            lastLineSpacing = SettingsWindow.lineSpacing;
            lastItalic = SettingsWindow.fontStyle == FontStyles.Italic;
            lastBold = SettingsWindow.fontWeight == FontWeights.Bold;
            lastTextColor = SettingsWindow.textColor;


        }

        /// <summary>
        /// Each box's Loaded event calls this method, so when the first box loads it returns here
        /// and the second call formats both. For example, if box 1 loads before box 2, the first
        /// call exits because box 2 is not yet loaded, and the call from box 2 applies everything.
        /// </summary>
        public override void updateSettings()
        {
            if (language1RichTextBox == null || !language1RichTextBox.IsLoaded || language2RichTextBox == null || !language2RichTextBox.IsLoaded)
            {
                return;
            }

            FontFamily selectedFontFamily = SettingsWindow.font;


            // A locked cue keeps its own brightness and transition; an unlocked cue follows the
            // current defaults.
            if (!cueEntry.isCustomLocked)
            {
                // update brightness, transition and transitionTime from default
                cueEntry.brightness = SettingsWindow.defaultBrightness;
                cueEntry.transition = SettingsWindow.defaultTransition;
                cueEntry.transitionTime = SettingsWindow.defaultTransitionTime;
            }

            // update shared settings
            // text area
            language1RichTextBox.FontFamily = selectedFontFamily;
            language1RichTextBox.FontSize = SettingsWindow.fontSize;
            language1RichTextBox.FontStyle = SettingsWindow.fontStyle;
            language1RichTextBox.FontWeight = SettingsWindow.fontWeight;
            // Page spacing is scaled by 10 here, so a pageSpacingTop of 3 gives a top padding of
            // 30.
            language1RichTextBox.Padding = new Thickness(0, SettingsWindow.pageSpacingTop * 10, 0, 0);
            language1RichTextBox.Document.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
            language1RichTextBox.Document.CharacterFormat.FontFamily = selectedFontFamily;
            language1RichTextBox.Document.CharacterFormat.FontSize = SettingsWindow.fontSize;
            language1RichTextBox.Document.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
            language1RichTextBox.Document.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
            language1RichTextBox.Document.CharacterFormat.FontColor = SettingsWindow.textColor;
            language1RichTextBox.Document.ParagraphFormat.LineSpacing = SettingsWindow.lineSpacing;

            // Only the blocks of the first section are visited, and First() throws
            // InvalidOperationException if the document has no sections. Blocks other than
            // ParagraphAdv, and inlines other than SpanAdv, are left unchanged.
            foreach (Node node in language1RichTextBox.Document.Sections.First().Blocks)
            {
                if (node is ParagraphAdv)
                {
                    ParagraphAdv paragraph = node as ParagraphAdv;

                    // When locked, existing paragraphs and spans keep their own alignment and
                    // character formatting.
                    if (!cueEntry.isCustomLocked)
                    {
                        paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                        foreach (Node spanNode in paragraph.Inlines)
                        {
                            if (spanNode is SpanAdv)
                            {
                                SpanAdv span = spanNode as SpanAdv;
                                span.CharacterFormat.FontFamily = selectedFontFamily;
                                span.CharacterFormat.FontSize = SettingsWindow.fontSize;
                                span.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                                span.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
                                span.CharacterFormat.FontColor = SettingsWindow.textColor;
                            }
                        }
                    }
                }
            }
            // Runs after all formatting for the first box has been set.
            language1RichTextBox.applyChanges();

            // Repeats the same steps for the second box, with the same settings.
            language2RichTextBox.FontFamily = selectedFontFamily;
            language2RichTextBox.FontSize = SettingsWindow.fontSize;
            language2RichTextBox.FontStyle = SettingsWindow.fontStyle;
            language2RichTextBox.FontWeight = SettingsWindow.fontWeight;
            language2RichTextBox.Padding = new Thickness(0, SettingsWindow.pageSpacingTop * 10, 0, 0);
            language2RichTextBox.Document.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
            language2RichTextBox.Document.CharacterFormat.FontFamily = selectedFontFamily;
            language2RichTextBox.Document.CharacterFormat.FontSize = SettingsWindow.fontSize;
            language2RichTextBox.Document.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
            language2RichTextBox.Document.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
            language2RichTextBox.Document.CharacterFormat.FontColor = SettingsWindow.textColor;
            language2RichTextBox.Document.ParagraphFormat.LineSpacing = SettingsWindow.lineSpacing;

            foreach (Node node in language2RichTextBox.Document.Sections.First().Blocks)
            {
                if (node is ParagraphAdv)
                {
                    ParagraphAdv paragraph = node as ParagraphAdv;

                    if (!cueEntry.isCustomLocked)
                    {
                        paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                        foreach (Node spanNode in paragraph.Inlines)
                        {
                            if (spanNode is SpanAdv)
                            {
                                SpanAdv span = spanNode as SpanAdv;
                                span.CharacterFormat.FontFamily = selectedFontFamily;
                                span.CharacterFormat.FontSize = SettingsWindow.fontSize;
                                span.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                                span.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
                                span.CharacterFormat.FontColor = SettingsWindow.textColor;
                            }
                        }
                    }
                }
            }
            language2RichTextBox.applyChanges();


            // The settings just applied become the new snapshot.
            lastTextAlignment = SettingsWindow.textAlignment;
            lastFontFamily = selectedFontFamily;
            lastFontSize = SettingsWindow.fontSize;
            lastItalic = SettingsWindow.fontStyle == FontStyles.Italic;
            lastBold = SettingsWindow.fontWeight == FontWeights.Bold;
            lastTextColor = SettingsWindow.textColor;
            // Box size is the element dimension times the display's grid dimensions, halved along
            // the split axis when both languages share one display. For example, with
            // elementDimension 100, dimensionX 4 and dimensionY 2 the size is 400 by 200; combined
            // horizontally it is 200 by 200, and combined vertically it is 400 by 100. Both boxes
            // always get the same size.
            int elementDimension = DisplayWindow.elementDimension;
            double scaleX = elementDimension * displayProperties.dimensionX;
            double scaleY = elementDimension * displayProperties.dimensionY;
            if (displayProperties.languagesCombined)
            {
                if (displayProperties.languageAlignment == Orientation.Horizontal)
                {
                    scaleX /= 2;
                }
                else
                {
                    scaleY /= 2;
                }
            }

            // update display individual settings
            language1RichTextBox.Width = scaleX;
            language1RichTextBox.Height = scaleY;
            language2RichTextBox.Width = scaleX;
            language2RichTextBox.Height = scaleY;

        }

        /// <summary>
        /// Column visibility changes right away, but the boxes are resized only if both are loaded.
        /// Otherwise the Loaded handler sizes them later from the properties stored here.
        /// </summary>
        public virtual void adjustDisplay(MainWindow.DisplayProperties displayProperties)
        {
            // Stored so that later calls to updateSettings and the Loaded handler size the boxes
            // to match this display.
            this.displayProperties = displayProperties;

            if (displayProperties.language1)
            {
                language1Container.Visibility = Visibility.Visible;
                // A star width shares space with the other visible column, and a width of 0 lets a
                // hidden column take no space.
                language1ColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                language1Container.Visibility = Visibility.Collapsed;
                language1ColumnDefinition.Width = new GridLength(0);
            }

            if (displayProperties.language2)
            {
                language2Container.Visibility = Visibility.Visible;
                language2ColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                language2Container.Visibility = Visibility.Collapsed;
                language2ColumnDefinition.Width = new GridLength(0);
            }

            if (language1RichTextBox != null && language1RichTextBox.IsLoaded && language2RichTextBox != null && language2RichTextBox.IsLoaded)
            {
                int elementDimension = DisplayWindow.elementDimension;
                double scaleX = elementDimension * displayProperties.dimensionX;
                double scaleY = elementDimension * displayProperties.dimensionY;
                if (displayProperties.languagesCombined)
                {
                    if (displayProperties.languageAlignment == Orientation.Horizontal)
                    {
                        scaleX /= 2;
                    }
                    else
                    {
                        scaleY /= 2;
                    }
                }
                language1RichTextBox.Width = scaleX;
                language1RichTextBox.Height = scaleY;
                language2RichTextBox.Width = scaleX;
                language2RichTextBox.Height = scaleY;
            }

        }

        /// <summary>
        /// Loaded can fire more than once. The null check builds the boxes only when none exist: on
        /// the first load, or after Unloaded has disposed them.
        /// </summary>
        private void CueEntryControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (language1RichTextBox == null || language2RichTextBox == null)
            {
                // These brushes and thicknesses are shared by both boxes.
                SolidColorBrush richTextBoxBackground = new SolidColorBrush(Colors.Black);
                Thickness richTextBoxPadding = new Thickness(0);
                SolidColorBrush richTextBoxBorderBrush = new SolidColorBrush(Colors.Orange);
                Thickness richTextBoxBorderThickness = new Thickness(1);

                // Create Language 1 RichtTextBox element
                language1RichTextBox = new SfRichTextBoxAdvExtension();
                language1RichTextBox.Background = richTextBoxBackground;
                language1RichTextBox.Padding = richTextBoxPadding;
                language1RichTextBox.BorderThickness = richTextBoxBorderThickness;
                language1RichTextBox.BorderBrush = richTextBoxBorderBrush;
                language1RichTextBox.IsZoomEnabled = false;
                language1RichTextBox.LayoutType = LayoutType.Continuous;
                language1RichTextBox.FontFamily = SettingsWindow.font;
                language1RichTextBox.FontSize = SettingsWindow.fontSize;
                language1RichTextBox.FontStyle = SettingsWindow.fontStyle;
                language1RichTextBox.FontWeight = SettingsWindow.fontWeight;
                // Top spacing is applied here as an unscaled margin; updateSettings later also
                // sets a top padding of ten times the same value.
                language1RichTextBox.Margin = new Thickness(0, SettingsWindow.pageSpacingTop, 0, 0);
                language1RichTextBox.HorizontalScrollBarVisibility = false;
                language1RichTextBox.VerticalScrollBarVisibility = false;
                language1RichTextBox.AllowDrop = false;
                language1RichTextBox.OverridesDocumentBackground = true;
                language1RichTextBox.EnableMiniToolBar = false;
                language1RichTextBox.AcceptsTab = true;
                language1RichTextBox.Foreground = new SolidColorBrush(Colors.White);
                language1RichTextBox.TextWrapping = Syncfusion.Windows.Controls.RichTextBoxAdv.TextWrapping.Wrap;
                language1RichTextBox.CaretWidth = 4;
                language1RichTextBox.CaretBrush = new SolidColorBrush(Colors.White);

                // Create Language 2 RichtTextBox element
                language2RichTextBox = new SfRichTextBoxAdvExtension();
                language2RichTextBox.Background = richTextBoxBackground;
                language2RichTextBox.Padding = richTextBoxPadding;
                language2RichTextBox.BorderBrush = richTextBoxBorderBrush;
                language2RichTextBox.BorderThickness = richTextBoxBorderThickness;
                language2RichTextBox.IsZoomEnabled = false;
                language2RichTextBox.LayoutType = LayoutType.Continuous;
                language2RichTextBox.FontFamily = SettingsWindow.font;
                language2RichTextBox.FontSize = SettingsWindow.fontSize;
                language2RichTextBox.FontStyle = SettingsWindow.fontStyle;
                language2RichTextBox.FontWeight = SettingsWindow.fontWeight;
                language2RichTextBox.Margin = new Thickness(0, SettingsWindow.pageSpacingTop, 0, 0);
                language2RichTextBox.HorizontalScrollBarVisibility = false;
                language2RichTextBox.VerticalScrollBarVisibility = false;
                language2RichTextBox.AllowDrop = false;
                language2RichTextBox.OverridesDocumentBackground = true;
                language2RichTextBox.EnableMiniToolBar = false;
                language2RichTextBox.AcceptsTab = true;
                language2RichTextBox.Foreground = new SolidColorBrush(Colors.White);
                language2RichTextBox.TextWrapping = Syncfusion.Windows.Controls.RichTextBoxAdv.TextWrapping.Wrap;
                language2RichTextBox.CaretWidth = 4;
                language2RichTextBox.CaretBrush = new SolidColorBrush(Colors.White);

                // Hide columns (rich text boxes) if languages not visible
                if (displayProperties.language1)
                {
                    language1Container.Visibility = Visibility.Visible;
                    language1ColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
                }
                else
                {
                    language1Container.Visibility = Visibility.Collapsed;
                    language1ColumnDefinition.Width = new GridLength(0);
                }

                if (displayProperties.language2)
                {
                    language2Container.Visibility = Visibility.Visible;
                    language2ColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
                }
                else
                {
                    language2Container.Visibility = Visibility.Collapsed;
                    language2ColumnDefinition.Width = new GridLength(0);
                }

                // Same size calculation as updateSettings and adjustDisplay.
                int elementDimension = DisplayWindow.elementDimension;
                double scaleX = elementDimension * displayProperties.dimensionX;
                double scaleY = elementDimension * displayProperties.dimensionY;
                if (displayProperties.languagesCombined)
                {
                    if (displayProperties.languageAlignment == Orientation.Horizontal)
                    {
                        scaleX /= 2;
                    }
                    else
                    {
                        scaleY /= 2;
                    }
                }
                language1RichTextBox.Width = scaleX;
                language1RichTextBox.Height = scaleY;
                language2RichTextBox.Width = scaleX;
                language2RichTextBox.Height = scaleY;

                // load text
                CueEntryText cueEntryText = (CueEntryText)cueEntry;
                // The stored text is treated as RTF: its UTF-8 bytes are wrapped in a stream and
                // loaded in that format.
                language1RichTextBox.Load(new MemoryStream(UTF8Encoding.UTF8.GetBytes(cueEntryText.text1)), FormatType.Rtf);
                language2RichTextBox.Load(new MemoryStream(UTF8Encoding.UTF8.GetBytes(cueEntryText.text2)), FormatType.Rtf);

                // create 2-way binding so any changes from thr RichText Boxes will update underlying cueEntry
                Binding language1TextBinding = new Binding("text1");
                language1TextBinding.Source = cueEntryText;
                language1TextBinding.Mode = BindingMode.TwoWay;
                language1RichTextBox.SetBinding(SfRichTextBoxAdvExtension.XAMLTextProperty, language1TextBinding);

                Binding language2TextBinding = new Binding("text2");
                language2TextBinding.Source = cueEntryText;
                language2TextBinding.Mode = BindingMode.TwoWay;
                language2RichTextBox.SetBinding(SfRichTextBoxAdvExtension.XAMLTextProperty, language2TextBinding);

                // insert the box into the column
                language1Container.Child = language1RichTextBox;
                language2Container.Child = language2RichTextBox;

                // Both handlers call updateSettings; because of its guard, only the call made once
                // both boxes are loaded takes effect.
                language1RichTextBox.Loaded += (object o, RoutedEventArgs args) =>
                {
                    updateSettings();
                };
                language2RichTextBox.Loaded += (object o, RoutedEventArgs args) =>
                {
                    updateSettings();
                };
            }
        }



        /// <summary>
        /// Drags are accepted only when they carry text, and then only as a copy.
        /// </summary>
        private void language1RichTextBox_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.Text) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void language1RichTextBox_DragDrop(object sender, DragEventArgs e)
        {
            // The dropped text is inserted at the box's current selection, not at the point where
            // it was dropped.
            string s = (string)e.Data.GetData("Text");
            language1RichTextBox.Selection.InsertText(s);
        }

        private void language2RichTextBox_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.Text) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void language2RichTextBox_DragDrop(object sender, DragEventArgs e)
        {
            string s = (string)e.Data.GetData("Text");
            language2RichTextBox.Selection.InsertText(s);
        }

        /// <summary>
        /// The flag is only read when settings are applied, so a change takes effect on the next
        /// updateSettings call.
        /// </summary>
        private void isCustomLockedCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            cueEntry.isCustomLocked = true;
        }
        private void isCustomLockedCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            cueEntry.isCustomLocked = false;
        }

        /// <summary>
        /// Each box is detached from its container before it is disposed. Setting the fields to
        /// null makes the next Loaded build fresh boxes.
        /// </summary>
        private void CueEntryControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // clear memory
            language1Container.Child = null;
            language1RichTextBox.Dispose();
            language1RichTextBox = null;
            language2Container.Child = null;
            language2RichTextBox.Dispose();
            language2RichTextBox = null;
            releaseMemory();
        }

        /// <summary>
        /// Static, so one pending collection serves every instance of this control. collecting
        /// means a collection is queued or running, and collectionRequest means another pass is
        /// wanted.
        /// </summary>
        static bool collecting, collectionRequest;
        /// <summary>
        /// If a collection is already pending, the request is only recorded; otherwise one is
        /// queued at Input priority. For example, if three controls unload one after another before
        /// the queued delegate runs, the first queues it and the other two just set
        /// collectionRequest, so the loop runs once and clears the flag before collecting, giving a
        /// single collection for all three.
        /// </summary>
        private void releaseMemory()
        {
            if (collecting)
            {
                // A GC request is already underway.  Just set a flag so that
                // it can do another round when it finishes.
                collectionRequest = true;
                return;
            }

            // Otherwise, start a GC request
            collecting = true;
            collectionRequest = true;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate
            {
                collecting = true;
                while (collectionRequest)
                {
                    // Clear the flag before we start, so that it can be set by
                    // another request that comes in while we're still collecting.
                    collectionRequest = false;
                    // Generation 2 with Forced mode collects all generations at once.
                    System.GC.Collect(2, GCCollectionMode.Forced);
                }
                // Cleared so the next request queues a new collection instead of only setting the
                // flag.
                collecting = false;
            });
        }
    }
}
