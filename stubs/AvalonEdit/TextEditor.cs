// Stand-in for AvalonEdit's TextEditor (AvalonEdit for WPF is not served here).
// A WPF TextBox that accepts Return and Tab, with left margins beside it and a text view behind it.
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : Control
    {
        private readonly Grid grid = new Grid();
        private readonly TextBox textBox = new TextBox();

        /// <summary>
        /// Fixed at construction here, whereas AvalonEdit's TextEditor lets Document be replaced.
        /// </summary>
        public TextDocument Document { get; }
        public TextArea TextArea { get; }

        public TextEditor()
        {
            textBox.AcceptsReturn = true;
            textBox.AcceptsTab = true;
            textBox.Background = Brushes.Transparent;
            textBox.BorderThickness = new Thickness(0);
            textBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            textBox.IsInactiveSelectionHighlightEnabled = true;
            Document = new TextDocument(textBox);
            TextArea = new TextArea(textBox);

            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(TextArea.TextView, 1);
            Grid.SetColumn(textBox, 1);
            grid.Children.Add(TextArea.marginPanel);
            grid.Children.Add(TextArea.TextView);
            grid.Children.Add(textBox);
            grid.SetBinding(Panel.BackgroundProperty, new Binding("Background") { Source = this });
            AddVisualChild(grid);
        }

        public string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        /// <summary>
        /// Read-only here, like SelectionStart and SelectionLength, whereas in AvalonEdit's
        /// TextEditor all three can also be set.
        /// </summary>
        public int CaretOffset
        {
            get { return textBox.CaretIndex; }
        }

        public int SelectionStart
        {
            get { return textBox.SelectionStart; }
        }

        public int SelectionLength
        {
            get { return textBox.SelectionLength; }
        }

        public void Select(int start, int length)
        {
            textBox.Select(start, length);
            TextArea.Caret.BringCaretToView();
        }

        public void ScrollToVerticalOffset(double offset)
        {
            textBox.ScrollToVerticalOffset(offset);
        }

        public void ScrollToHorizontalOffset(double offset)
        {
            textBox.ScrollToHorizontalOffset(offset);
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return grid;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            grid.Measure(constraint);
            return grid.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            grid.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}
