// Stand-in for Syncfusion's SfRichTextBoxAdv (Syncfusion is not served here: paid licence).
// It shows its document's text, a line per paragraph, in the format of the first paragraph and
// span, and edits it in a TextBox named TextBoxAdv. Xaml (and, for reading, Rtf) goes through
// WPF's own FlowDocument; Text and Html are plain lines.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Syncfusion.Windows.Controls.RichTextBoxAdv
{
    /// <summary>
    /// The editing element; the callers know it by its type name.
    /// </summary>
    public class TextBoxAdv : TextBox
    {
    }

    public class SelectionAdv
    {
        private readonly TextBox textBox;

        internal SelectionAdv(TextBox textBox)
        {
            this.textBox = textBox;
        }

        public void InsertText(string text)
        {
            textBox.SelectedText = text;
        }
    }

    public class SfRichTextBoxAdv : Control, IDisposable
    {
        private readonly Border border = new Border();
        private readonly TextBoxAdv textBox = new TextBoxAdv();
        private DocumentAdv document;
        private bool showing;
        private TextWrapping textWrapping = TextWrapping.NoWrap;

        /// <summary>
        /// Raised when the user edits the text.
        /// </summary>
        public event EventHandler ContentChanged;

        /// <summary>
        /// Read-only here, and only Load replaces the document; in Syncfusion Document can also be
        /// set to a DocumentAdv built in code.
        /// </summary>
        public DocumentAdv Document
        {
            get { return document; }
        }

        public SelectionAdv Selection { get; }

        public bool IsReadOnly
        {
            get { return textBox.IsReadOnly; }
            set { textBox.IsReadOnly = value; }
        }

        /// <summary>
        /// These five are only stored and change nothing in this stub, while in Syncfusion they act
        /// on zooming, the page layout, the document background, the mini toolbar and the caret.
        /// </summary>
        public bool IsZoomEnabled { get; set; }
        public LayoutType LayoutType { get; set; }
        public bool OverridesDocumentBackground { get; set; }
        public bool EnableMiniToolBar { get; set; }
        public double CaretWidth { get; set; }

        public bool HorizontalScrollBarVisibility
        {
            get { return textBox.HorizontalScrollBarVisibility != ScrollBarVisibility.Hidden; }
            set { textBox.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden; }
        }

        public bool VerticalScrollBarVisibility
        {
            get { return textBox.VerticalScrollBarVisibility != ScrollBarVisibility.Hidden; }
            set { textBox.VerticalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden; }
        }

        public bool AcceptsTab
        {
            get { return textBox.AcceptsTab; }
            set { textBox.AcceptsTab = value; }
        }

        public TextWrapping TextWrapping
        {
            get { return textWrapping; }
            set
            {
                textWrapping = value;
                textBox.TextWrapping = value == TextWrapping.Wrap ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap;
            }
        }

        public Brush CaretBrush
        {
            get { return textBox.CaretBrush; }
            set { textBox.CaretBrush = value; }
        }

        public SfRichTextBoxAdv()
        {
            textBox.AcceptsReturn = true;
            textBox.Background = Brushes.Transparent;
            textBox.BorderThickness = new Thickness(0);
            textBox.TextChanged += textBox_TextChanged;
            border.Child = textBox;
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { Source = this });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { Source = this });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { Source = this });
            border.SetBinding(Border.PaddingProperty, new Binding("Padding") { Source = this });
            AddVisualChild(border);
            Selection = new SelectionAdv(textBox);
            setDocument(textDocument(""));
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return border;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            border.Measure(constraint);
            return border.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            border.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        /// <summary>
        /// Data that is not in the named format leaves an empty document.
        /// </summary>
        public void Load(Stream stream, FormatType formatType)
        {
            DocumentAdv loaded;
            try
            {
                byte[] data;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    data = memoryStream.ToArray();
                }

                if (formatType == FormatType.Xaml || formatType == FormatType.Rtf)
                {
                    string dataFormat = formatType == FormatType.Xaml ? DataFormats.Xaml : DataFormats.Rtf;
                    if (formatType == FormatType.Rtf && !Encoding.ASCII.GetString(data, 0, Math.Min(5, data.Length)).Equals("{\\rtf"))
                    {
                        throw new FormatException();
                    }
                    FlowDocument flowDocument = new FlowDocument();
                    new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd).Load(new MemoryStream(data), dataFormat);
                    loaded = fromFlowDocument(flowDocument);
                }
                else
                {
                    // Html reaches this branch too and is kept as plain lines with its markup as
                    // text, unlike Syncfusion, which parses the HTML into formatted paragraphs.
                    loaded = textDocument(new StreamReader(new MemoryStream(data), Encoding.UTF8).ReadToEnd());
                }
            }
            catch (Exception)
            {
                loaded = textDocument("");
            }
            setDocument(loaded);
        }

        public void Save(Stream stream, FormatType formatType)
        {
            if (formatType == FormatType.Xaml)
            {
                FlowDocument flowDocument = toFlowDocument();
                new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd).Save(stream, DataFormats.Xaml);
            }
            else
            {
                // Html and Rtf land here as well and are written as plain UTF-8 lines without any
                // markup, whereas Syncfusion writes real HTML and RTF for those formats.
                byte[] data = new UTF8Encoding(false).GetBytes(string.Join(Environment.NewLine, document.paragraphs.Select(paragraph => paragraph.text)));
                stream.Write(data, 0, data.Length);
            }
        }

        public void Dispose()
        {
            textBox.TextChanged -= textBox_TextChanged;
            document.changed -= showFormat;
        }

        /// <summary>
        /// A new document takes its default character format from this control's font.
        /// </summary>
        private DocumentAdv newDocument()
        {
            DocumentAdv newDocument = new DocumentAdv();
            newDocument.CharacterFormat.FontFamily = FontFamily;
            newDocument.CharacterFormat.FontSize = FontSize;
            newDocument.CharacterFormat.Bold = FontWeight == FontWeights.Bold;
            newDocument.CharacterFormat.Italic = FontStyle == FontStyles.Italic;
            if (Foreground is SolidColorBrush)
            {
                newDocument.CharacterFormat.FontColor = ((SolidColorBrush)Foreground).Color;
            }
            return newDocument;
        }

        /// <summary>
        /// A paragraph per line; a line break that ends the text ends its last line.
        /// </summary>
        private DocumentAdv textDocument(string text)
        {
            string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            if (lines.Length > 1 && lines.Last() == "")
            {
                lines = lines.Take(lines.Length - 1).ToArray();
            }
            DocumentAdv textDocument = newDocument();
            textDocument.setLines(lines);
            return textDocument;
        }

        private DocumentAdv fromFlowDocument(FlowDocument flowDocument)
        {
            DocumentAdv flowContent = newDocument();
            readBlocks(flowDocument.Blocks, flowContent);
            if (!flowContent.paragraphs.Any())
            {
                flowContent.setLines(new[] { "" });
            }
            return flowContent;
        }

        private void readBlocks(BlockCollection blocks, DocumentAdv target)
        {
            foreach (Block block in blocks)
            {
                if (block is Section)
                {
                    readBlocks(((Section)block).Blocks, target);
                }
                else if (block is Paragraph)
                {
                    Paragraph paragraph = (Paragraph)block;
                    ParagraphAdv paragraphAdv = readParagraph(paragraph, target);
                    paragraphAdv = readInlines(paragraph.Inlines, paragraph, paragraphAdv, target);
                    if (paragraphAdv.firstSpan == null)
                    {
                        readCharacterFormat(paragraph, target.addSpan(paragraphAdv, "").CharacterFormat);
                    }
                }
            }
        }

        private ParagraphAdv readParagraph(Paragraph paragraph, DocumentAdv target)
        {
            ParagraphAdv paragraphAdv = target.addParagraph();
            paragraphAdv.ParagraphFormat.TextAlignment = paragraph.TextAlignment;
            paragraphAdv.ParagraphFormat.BeforeSpacing = paragraph.Margin.Top;
            paragraphAdv.ParagraphFormat.AfterSpacing = paragraph.Margin.Bottom;
            paragraphAdv.ParagraphFormat.LineSpacing = double.IsNaN(paragraph.LineHeight) ? 1.0 : Math.Round(paragraph.LineHeight / paragraph.FontSize, 2);
            return paragraphAdv;
        }

        /// <summary>
        /// A line break goes on in a new paragraph of the same format, which is returned.
        /// </summary>
        private ParagraphAdv readInlines(InlineCollection inlines, Paragraph paragraph, ParagraphAdv paragraphAdv, DocumentAdv target)
        {
            foreach (Inline inline in inlines)
            {
                if (inline is Run)
                {
                    readCharacterFormat(inline, target.addSpan(paragraphAdv, ((Run)inline).Text).CharacterFormat);
                }
                else if (inline is LineBreak)
                {
                    if (paragraphAdv.firstSpan == null)
                    {
                        readCharacterFormat(paragraph, target.addSpan(paragraphAdv, "").CharacterFormat);
                    }
                    paragraphAdv = readParagraph(paragraph, target);
                }
                else if (inline is Span)
                {
                    paragraphAdv = readInlines(((Span)inline).Inlines, paragraph, paragraphAdv, target);
                }
            }
            return paragraphAdv;
        }

        private static void readCharacterFormat(TextElement element, CharacterFormat characterFormat)
        {
            characterFormat.FontFamily = element.FontFamily;
            characterFormat.FontSize = element.FontSize;
            characterFormat.Bold = element.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight();
            characterFormat.Italic = element.FontStyle == FontStyles.Italic;
            characterFormat.FontColor = element.Foreground is SolidColorBrush ? ((SolidColorBrush)element.Foreground).Color : Colors.Black;
        }

        private static void writeCharacterFormat(CharacterFormat characterFormat, TextElement element)
        {
            element.FontFamily = characterFormat.FontFamily;
            element.FontSize = characterFormat.FontSize;
            element.FontWeight = characterFormat.Bold ? FontWeights.Bold : FontWeights.Normal;
            element.FontStyle = characterFormat.Italic ? FontStyles.Italic : FontStyles.Normal;
            element.Foreground = new SolidColorBrush(characterFormat.FontColor);
        }

        /// <summary>
        /// The line spacing is kept as a line height: the spacing times the first span's size.
        /// </summary>
        private FlowDocument toFlowDocument()
        {
            FlowDocument flowDocument = new FlowDocument();
            foreach (ParagraphAdv paragraphAdv in document.paragraphs)
            {
                CharacterFormat first = paragraphAdv.firstSpan != null ? paragraphAdv.firstSpan.CharacterFormat : document.CharacterFormat;
                Paragraph paragraph = new Paragraph();
                paragraph.TextAlignment = paragraphAdv.ParagraphFormat.TextAlignment;
                paragraph.Margin = new Thickness(0, paragraphAdv.ParagraphFormat.BeforeSpacing, 0, paragraphAdv.ParagraphFormat.AfterSpacing);
                writeCharacterFormat(first, paragraph);
                paragraph.LineHeight = paragraphAdv.ParagraphFormat.LineSpacing * first.FontSize;
                foreach (SpanAdv span in paragraphAdv.Inlines.OfType<SpanAdv>())
                {
                    Run run = new Run(span.Text);
                    writeCharacterFormat(span.CharacterFormat, run);
                    paragraph.Inlines.Add(run);
                }
                flowDocument.Blocks.Add(paragraph);
            }
            return flowDocument;
        }

        private void setDocument(DocumentAdv newDocument)
        {
            if (document != null)
            {
                document.changed -= showFormat;
            }
            document = newDocument;
            document.changed += showFormat;

            showing = true;
            textBox.Text = string.Join(Environment.NewLine, document.paragraphs.Select(paragraph => paragraph.text));
            showing = false;
            showFormat();
        }

        private void showFormat()
        {
            // The whole box takes one format, so spans that were loaded with different formats all
            // show alike, unlike Syncfusion, which draws each span in its own format.
            ParagraphAdv paragraph = document.paragraphs.FirstOrDefault();
            CharacterFormat characterFormat = paragraph != null && paragraph.firstSpan != null ? paragraph.firstSpan.CharacterFormat : document.CharacterFormat;
            textBox.TextAlignment = paragraph != null ? paragraph.ParagraphFormat.TextAlignment : document.ParagraphFormat.TextAlignment;
            textBox.FontFamily = characterFormat.FontFamily;
            textBox.FontSize = characterFormat.FontSize;
            textBox.FontWeight = characterFormat.Bold ? FontWeights.Bold : FontWeights.Normal;
            textBox.FontStyle = characterFormat.Italic ? FontStyles.Italic : FontStyles.Normal;
            textBox.Foreground = new SolidColorBrush(characterFormat.FontColor);
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (showing)
            {
                return;
            }
            // Each edit rebuilds every paragraph as a single span in the format of its old first
            // span, so any further spans lose their own format; Syncfusion keeps each span's
            // format while the user edits.
            document.setLines(textBox.Text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
            showFormat();
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
