// Stand-in for AvalonEdit's rendering classes (AvalonEdit for WPF is not served here).
// The text view lies behind the editor's TextBox and draws the background renderers; its
// visual lines are the TextBox lines on screen.
using ICSharpCode.AvalonEdit.Document;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public enum KnownLayer
    {
        Background
    }

    public enum VisualYPosition
    {
        TextTop
    }

    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }
        void Draw(TextView textView, DrawingContext drawingContext);
    }

    public class VisualLine
    {
        public DocumentLine FirstDocumentLine { get; }

        /// <summary>
        /// The line's text lines, in document coordinates.
        /// </summary>
        public IList<Rect> TextLines { get; }

        internal VisualLine(DocumentLine firstDocumentLine, Rect textLine)
        {
            FirstDocumentLine = firstDocumentLine;
            TextLines = new[] { textLine };
        }

        public double GetTextLineVisualYPosition(Rect textLine, VisualYPosition yPositionMode)
        {
            return textLine.Top;
        }
    }

    public static class BackgroundGeometryBuilder
    {
        /// <summary>
        /// The line's whole width, in view coordinates.
        /// </summary>
        public static IEnumerable<Rect> GetRectsFromVisualSegment(TextView textView, VisualLine line, int startVisualColumn, int endVisualColumn)
        {
            return line.TextLines.Select(textLine => new Rect(0, textLine.Top - textView.VerticalOffset, textView.ActualWidth, textLine.Height));
        }
    }

    public class TextView : FrameworkElement
    {
        private readonly TextBox textBox;
        private readonly IList<UIElement> margins;

        /// <summary>
        /// Drawn behind the text.
        /// </summary>
        public List<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

        internal TextView(TextBox textBox, IList<UIElement> margins)
        {
            this.textBox = textBox;
            this.margins = margins;
            IsHitTestVisible = false;
            textBox.TextChanged += (sender, e) => Redraw();
            // ScrollChanged comes after a layout pass, so the TextBox's lines are laid out by then.
            textBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((sender, e) => invalidate()));
        }

        /// <summary>
        /// Redraws the view and the margins after the pending layout pass. In that pass WPF draws
        /// them before it lays out the TextBox's inner view, whose lines they read.
        /// </summary>
        public void Redraw()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(invalidate));
        }

        private void invalidate()
        {
            InvalidateVisual();
            foreach (UIElement margin in margins)
            {
                margin.InvalidateMeasure();
                margin.InvalidateVisual();
            }
        }

        /// <summary>
        /// 0 while the TextBox's inner view is not laid out; the view and the margins are then
        /// drawn again after layout.
        /// </summary>
        private int laidOutLineCount()
        {
            int lineCount = textBox.LineCount;
            if (lineCount <= 0)
            {
                Redraw();
            }
            return lineCount;
        }

        /// <summary>
        /// The TextBox's ScrollViewer, once the TextBox is shown.
        /// </summary>
        public ScrollViewer ScrollOwner
        {
            get { return textBox.Template == null ? null : textBox.Template.FindName("PART_ContentHost", textBox) as ScrollViewer; }
        }

        public double VerticalOffset
        {
            get { return textBox.VerticalOffset; }
        }

        public bool VisualLinesValid
        {
            get { return laidOutLineCount() > 0 && textBox.GetFirstVisibleLineIndex() >= 0; }
        }

        public ReadOnlyCollection<VisualLine> VisualLines
        {
            get
            {
                List<VisualLine> lines = new List<VisualLine>();
                int first = textBox.GetFirstVisibleLineIndex();
                int last = Math.Min(textBox.GetLastVisibleLineIndex(), laidOutLineCount() - 1);
                for (int i = first; i >= 0 && i <= last; i++)
                {
                    Rect rect = textBox.GetRectFromCharacterIndex(textBox.GetCharacterIndexFromLineIndex(i));
                    if (!rect.IsEmpty)
                    {
                        lines.Add(new VisualLine(new DocumentLine(i + 1), new Rect(0, rect.Top + VerticalOffset, ActualWidth, rect.Height)));
                    }
                }
                return lines.AsReadOnly();
            }
        }

        internal Typeface typeface
        {
            get { return new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch); }
        }

        internal double emSize
        {
            get { return textBox.FontSize; }
        }

        internal int lineCount
        {
            get { return TextDocument.lineNumber(textBox.Text, textBox.Text.Length); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            foreach (IBackgroundRenderer renderer in BackgroundRenderers)
            {
                renderer.Draw(this, drawingContext);
            }
        }
    }
}
