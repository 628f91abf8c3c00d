// Stand-in for the document model of Syncfusion's SfRichTextBoxAdv (Syncfusion is not served
// here: paid licence). A document holds sections of paragraphs of spans; a span or paragraph
// format that is not set falls back to the document's format.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Syncfusion.Windows.Controls.RichTextBoxAdv
{
    public enum FormatType
    {
        Text,
        Html,
        Rtf,
        Xaml
    }

    public enum LayoutType
    {
        Continuous,
        Pages
    }

    public enum TextWrapping
    {
        Wrap,
        NoWrap
    }

    public class Node
    {
    }

    public class CharacterFormat
    {
        private readonly CharacterFormat baseFormat;
        private readonly Action changed;
        private FontFamily fontFamily;
        private double? fontSize;
        private bool? bold;
        private bool? italic;
        private Color? fontColor;

        internal CharacterFormat(CharacterFormat baseFormat, Action changed)
        {
            this.baseFormat = baseFormat;
            this.changed = changed;
        }

        public FontFamily FontFamily
        {
            get { return fontFamily ?? baseFormat?.FontFamily ?? new FontFamily("Segoe UI"); }
            set { fontFamily = value; changed(); }
        }

        public double FontSize
        {
            get { return fontSize ?? baseFormat?.FontSize ?? 12; }
            set { fontSize = value; changed(); }
        }

        public bool Bold
        {
            get { return bold ?? baseFormat?.Bold ?? false; }
            set { bold = value; changed(); }
        }

        public bool Italic
        {
            get { return italic ?? baseFormat?.Italic ?? false; }
            set { italic = value; changed(); }
        }

        public Color FontColor
        {
            get { return fontColor ?? baseFormat?.FontColor ?? Colors.Black; }
            set { fontColor = value; changed(); }
        }

        /// <summary>
        /// Takes over the values that the other format sets itself.
        /// </summary>
        internal void copyFrom(CharacterFormat other)
        {
            fontFamily = other.fontFamily;
            fontSize = other.fontSize;
            bold = other.bold;
            italic = other.italic;
            fontColor = other.fontColor;
        }
    }

    public class ParagraphFormat
    {
        private readonly ParagraphFormat baseFormat;
        private readonly Action changed;
        private TextAlignment? textAlignment;
        private double? lineSpacing;
        private double? beforeSpacing;
        private double? afterSpacing;

        internal ParagraphFormat(ParagraphFormat baseFormat, Action changed)
        {
            this.baseFormat = baseFormat;
            this.changed = changed;
        }

        public TextAlignment TextAlignment
        {
            get { return textAlignment ?? baseFormat?.TextAlignment ?? TextAlignment.Left; }
            set { textAlignment = value; changed(); }
        }

        /// <summary>
        /// A multiple of the single line height.
        /// </summary>
        public double LineSpacing
        {
            get { return lineSpacing ?? baseFormat?.LineSpacing ?? 1.0; }
            set { lineSpacing = value; changed(); }
        }

        public double BeforeSpacing
        {
            get { return beforeSpacing ?? baseFormat?.BeforeSpacing ?? 0; }
            set { beforeSpacing = value; changed(); }
        }

        public double AfterSpacing
        {
            get { return afterSpacing ?? baseFormat?.AfterSpacing ?? 0; }
            set { afterSpacing = value; changed(); }
        }

        internal void copyFrom(ParagraphFormat other)
        {
            textAlignment = other.textAlignment;
            lineSpacing = other.lineSpacing;
            beforeSpacing = other.beforeSpacing;
            afterSpacing = other.afterSpacing;
        }
    }

    public class SpanAdv : Node
    {
        public string Text { get; }
        public CharacterFormat CharacterFormat { get; }

        /// <summary>
        /// A span is made only through the document here and its text cannot change afterwards,
        /// unlike Syncfusion, where a SpanAdv is created with new and its Text is set by the
        /// caller.
        /// </summary>
        internal SpanAdv(string text, CharacterFormat characterFormat)
        {
            Text = text;
            CharacterFormat = characterFormat;
        }
    }

    public class ParagraphAdv : Node
    {
        public ParagraphFormat ParagraphFormat { get; }
        public List<Node> Inlines { get; } = new List<Node>();

        internal ParagraphAdv(ParagraphFormat paragraphFormat)
        {
            ParagraphFormat = paragraphFormat;
        }

        internal SpanAdv firstSpan
        {
            get { return Inlines.OfType<SpanAdv>().FirstOrDefault(); }
        }

        internal string text
        {
            get { return string.Concat(Inlines.OfType<SpanAdv>().Select(span => span.Text)); }
        }
    }

    public class SectionFormat
    {
        public Thickness PageMargin { get; set; }
    }

    public class SectionAdv
    {
        public List<Node> Blocks { get; } = new List<Node>();
        public SectionFormat SectionFormat { get; } = new SectionFormat();
    }

    public class DocumentAdv
    {
        public List<SectionAdv> Sections { get; } = new List<SectionAdv>() { new SectionAdv() };
        public ParagraphFormat ParagraphFormat { get; }
        public CharacterFormat CharacterFormat { get; }

        /// <summary>
        /// Raised when a format in the document changes.
        /// </summary>
        internal event Action changed;

        /// <summary>
        /// The constructor is internal here, so only the control makes documents; in Syncfusion a
        /// DocumentAdv can be built with new and then assigned to the control.
        /// </summary>
        internal DocumentAdv()
        {
            ParagraphFormat = new ParagraphFormat(null, raiseChanged);
            CharacterFormat = new CharacterFormat(null, raiseChanged);
        }

        private void raiseChanged()
        {
            changed?.Invoke();
        }

        internal IEnumerable<ParagraphAdv> paragraphs
        {
            get { return Sections.SelectMany(section => section.Blocks).OfType<ParagraphAdv>(); }
        }

        internal ParagraphAdv addParagraph()
        {
            ParagraphAdv paragraph = new ParagraphAdv(new ParagraphFormat(ParagraphFormat, raiseChanged));
            Sections.Last().Blocks.Add(paragraph);
            return paragraph;
        }

        internal SpanAdv addSpan(ParagraphAdv paragraph, string text)
        {
            SpanAdv span = new SpanAdv(text, new CharacterFormat(CharacterFormat, raiseChanged));
            paragraph.Inlines.Add(span);
            return span;
        }

        /// <summary>
        /// Makes the paragraphs hold these lines, one span each. A paragraph keeps its format and
        /// that of its first span; new paragraphs take the format of the first paragraph and span.
        /// </summary>
        internal void setLines(string[] lines)
        {
            List<ParagraphAdv> old = paragraphs.ToList();
            ParagraphAdv firstParagraph = old.FirstOrDefault();
            SpanAdv firstSpan = old.Select(paragraph => paragraph.firstSpan).FirstOrDefault(span => span != null);
            foreach (SectionAdv section in Sections)
            {
                section.Blocks.RemoveAll(block => block is ParagraphAdv);
            }

            for (int i = 0; i < lines.Length; i++)
            {
                ParagraphAdv paragraph;
                SpanAdv template = firstSpan;
                if (i < old.Count)
                {
                    paragraph = old[i];
                    template = paragraph.firstSpan ?? firstSpan;
                    paragraph.Inlines.Clear();
                    Sections.Last().Blocks.Add(paragraph);
                }
                else
                {
                    paragraph = addParagraph();
                    if (firstParagraph != null)
                    {
                        paragraph.ParagraphFormat.copyFrom(firstParagraph.ParagraphFormat);
                    }
                }

                SpanAdv span = addSpan(paragraph, lines[i]);
                if (template != null)
                {
                    span.CharacterFormat.copyFrom(template.CharacterFormat);
                }
            }
        }
    }
}
