// Stand-in for AvalonEdit's editing classes (AvalonEdit for WPF is not served here).
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea
    {
        internal readonly StackPanel marginPanel = new StackPanel() { Orientation = Orientation.Horizontal };

        /// <summary>
        /// Shown left of the text, in this order.
        /// </summary>
        public ObservableCollection<UIElement> LeftMargins { get; } = new ObservableCollection<UIElement>();
        public TextView TextView { get; }
        public Caret Caret { get; }

        internal TextArea(TextBox textBox)
        {
            TextView = new TextView(textBox, LeftMargins);
            Caret = new Caret(textBox);
            // Only a LineNumberMargin is given the TextView here, whereas AvalonEdit's TextArea
            // connects every margin that implements ITextViewConnect.
            LeftMargins.CollectionChanged += (sender, e) =>
            {
                marginPanel.Children.Clear();
                foreach (UIElement margin in LeftMargins)
                {
                    if (margin is LineNumberMargin)
                    {
                        ((LineNumberMargin)margin).TextView = TextView;
                    }
                    marginPanel.Children.Add(margin);
                }
            };
        }
    }

    public class Caret
    {
        private readonly TextBox textBox;

        /// <summary>
        /// Raised when the caret moves.
        /// </summary>
        public event EventHandler PositionChanged;

        internal Caret(TextBox textBox)
        {
            this.textBox = textBox;
            textBox.SelectionChanged += (sender, e) => PositionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 1-based.
        /// </summary>
        public int Line
        {
            get { return TextDocument.lineNumber(textBox.Text, textBox.CaretIndex); }
        }

        /// <summary>
        /// Scrolls only vertically, to the caret's line, whereas AvalonEdit's BringCaretToView also
        /// scrolls the caret into view horizontally.
        /// </summary>
        public void BringCaretToView()
        {
            textBox.UpdateLayout();
            int line = textBox.GetLineIndexFromCharacterIndex(textBox.CaretIndex);
            if (line >= 0)
            {
                textBox.ScrollToLine(line);
            }
        }
    }

    /// <summary>
    /// A left margin that is as wide as the editor's line numbers; subclasses draw in OnRender.
    /// </summary>
    public class LineNumberMargin : FrameworkElement
    {
        /// <summary>
        /// AvalonEdit's LineNumberMargin draws the numbers, while this one draws nothing unless a
        /// subclass does.
        /// </summary>
        protected Typeface typeface;
        protected double emSize;

        public TextView TextView { get; internal set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (TextView == null)
            {
                return new Size(0, 0);
            }
            typeface = TextView.typeface;
            emSize = TextView.emSize;
            int digits = Math.Max(2, TextView.lineCount.ToString(CultureInfo.CurrentCulture).Length);
            FormattedText widest = new FormattedText(new string('9', digits), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, emSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            return new Size(widest.Width, 0);
        }
    }
}
