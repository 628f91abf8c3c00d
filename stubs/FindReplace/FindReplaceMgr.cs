// Stand-in for the FindReplace manager (not served here): a small find and replace over the
// editors it is given, with one dialog for Find (Ctrl+F), Replace (Ctrl+H) and Find next (F3).
using ICSharpCode.AvalonEdit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace FindReplace
{
    /// <summary>
    /// What the manager searches through.
    /// </summary>
    public interface IEditor
    {
        string Text { get; }
        int SelectionStart { get; }
        int SelectionLength { get; }
        void Select(int start, int length);
        void Replace(int start, int length, string text);
    }

    /// <summary>
    /// Turns a TextEditor into an IEditor.
    /// </summary>
    public class IEditorConverter : IValueConverter
    {
        private class TextEditorAdapter : IEditor
        {
            private readonly TextEditor editor;

            public TextEditorAdapter(TextEditor editor)
            {
                this.editor = editor;
            }

            public string Text
            {
                get { return editor.Text; }
            }

            public int SelectionStart
            {
                get { return editor.SelectionStart; }
            }

            public int SelectionLength
            {
                get { return editor.SelectionLength; }
            }

            public void Select(int start, int length)
            {
                editor.Select(start, length);
            }

            public void Replace(int start, int length, string text)
            {
                editor.Document.Replace(start, length, text);
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TextEditor ? new TextEditorAdapter((TextEditor)value) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class FindReplaceMgr
    {
        public enum SearchScope
        {
            CurrentEditor,
            AllEditors
        }

        public static readonly RoutedUICommand FindNextCommand = new RoutedUICommand("Find next", "FindNext", typeof(FindReplaceMgr), new InputGestureCollection() { new KeyGesture(Key.F3) });

        private Window dialog;
        private TextBox findTextBox;
        private TextBox replaceTextBox;
        private ComboBox scopeComboBox;
        private TextBlock statusTextBlock;

        public IValueConverter InterfaceConverter { get; set; }
        public object CurrentEditor { get; set; }
        public IEnumerable Editors { get; set; }
        public SearchScope SearchIn { get; set; }
        public bool ShowSearchIn { get; set; }
        public bool AllowReplace { get; set; }
        public Window OwnerWindow { get; set; }

        public CommandBinding FindBinding { get; }
        public CommandBinding ReplaceBinding { get; }
        public CommandBinding FindNextBinding { get; }

        public FindReplaceMgr()
        {
            FindBinding = new CommandBinding(ApplicationCommands.Find, (sender, e) => showDialog());
            ReplaceBinding = new CommandBinding(ApplicationCommands.Replace, (sender, e) => showDialog());
            FindNextBinding = new CommandBinding(FindNextCommand, (sender, e) =>
            {
                if (findTextBox == null || findTextBox.Text == "")
                {
                    showDialog();
                }
                else
                {
                    findNext();
                }
            });
        }

        private IEditor editorOf(object editor)
        {
            return (IEditor)InterfaceConverter.Convert(editor, typeof(IEditor), null, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The editors to search, the current one first.
        /// </summary>
        private List<object> scope()
        {
            List<object> editors = new List<object>() { CurrentEditor };
            if (SearchIn == SearchScope.AllEditors && Editors != null)
            {
                List<object> all = Editors.Cast<object>().ToList();
                int current = all.IndexOf(CurrentEditor);
                for (int i = 1; i < all.Count; i++)
                {
                    editors.Add(all[(current + i + all.Count) % all.Count]);
                }
            }
            return editors;
        }

        private void showDialog()
        {
            if (dialog == null)
            {
                findTextBox = new TextBox() { MinWidth = 200, Margin = new Thickness(0, 0, 0, 4) };
                replaceTextBox = new TextBox() { MinWidth = 200, Margin = new Thickness(0, 0, 0, 4) };
                scopeComboBox = new ComboBox() { Margin = new Thickness(0, 0, 0, 4), ItemsSource = Enum.GetValues(typeof(SearchScope)) };
                scopeComboBox.SetBinding(Selector.SelectedItemProperty, new Binding("SearchIn") { Source = this, Mode = BindingMode.TwoWay });
                statusTextBlock = new TextBlock() { Margin = new Thickness(0, 4, 0, 0) };

                Button findNextButton = new Button() { Content = "Find next", IsDefault = true, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1) };
                findNextButton.Click += (sender, e) => findNext();
                Button replaceButton = new Button() { Content = "Replace", Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1) };
                replaceButton.Click += (sender, e) => replace();
                Button replaceAllButton = new Button() { Content = "Replace all", Padding = new Thickness(6, 1, 6, 1) };
                replaceAllButton.Click += (sender, e) => replaceAll();

                StackPanel buttons = new StackPanel() { Orientation = Orientation.Horizontal };
                buttons.Children.Add(findNextButton);
                StackPanel panel = new StackPanel() { Margin = new Thickness(10) };
                panel.Children.Add(new TextBlock() { Text = "Find:" });
                panel.Children.Add(findTextBox);
                if (AllowReplace)
                {
                    panel.Children.Add(new TextBlock() { Text = "Replace with:" });
                    panel.Children.Add(replaceTextBox);
                    buttons.Children.Add(replaceButton);
                    buttons.Children.Add(replaceAllButton);
                }
                if (ShowSearchIn)
                {
                    panel.Children.Add(new TextBlock() { Text = "Search in:" });
                    panel.Children.Add(scopeComboBox);
                }
                panel.Children.Add(buttons);
                panel.Children.Add(statusTextBlock);

                dialog = new Window() { Title = "Find and replace", Content = panel, Owner = OwnerWindow, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
                dialog.Closed += (sender, e) => dialog = null;
            }
            dialog.Show();
            dialog.Activate();
            findTextBox.Focus();
        }

        /// <summary>
        /// Selects the next match after the current selection, wrapping at the end and, for all
        /// editors, going on into the next editor. No match leaves the selection as it is.
        /// </summary>
        private bool findNext()
        {
            string find = findTextBox.Text;
            statusTextBlock.Text = "";
            if (find == "")
            {
                return false;
            }

            List<object> editors = scope();
            IEditor current = editorOf(editors[0]);
            // Matching here is always plain text with case ignored, while the FindReplace
            // library's own dialog also offers options such as match case, whole word and regular
            // expressions, none of which this stub has.
            int found = current.Text.IndexOf(find, current.SelectionStart + current.SelectionLength, StringComparison.OrdinalIgnoreCase);
            for (int i = 1; found < 0 && i <= editors.Count; i++)
            {
                IEditor editor = editorOf(editors[i % editors.Count]);
                found = editor.Text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
                if (found >= 0)
                {
                    CurrentEditor = editors[i % editors.Count];
                    current = editor;
                }
            }

            if (found < 0)
            {
                statusTextBlock.Text = "No match found.";
                return false;
            }
            current.Select(found, find.Length);
            return true;
        }

        /// <summary>
        /// Replaces the selected match, then finds the next one.
        /// </summary>
        private void replace()
        {
            IEditor editor = editorOf(CurrentEditor);
            if (findTextBox.Text != "" && string.Equals(editor.Text.Substring(editor.SelectionStart, editor.SelectionLength), findTextBox.Text, StringComparison.OrdinalIgnoreCase))
            {
                editor.Replace(editor.SelectionStart, editor.SelectionLength, replaceTextBox.Text);
            }
            findNext();
        }

        private void replaceAll()
        {
            string find = findTextBox.Text;
            if (find == "")
            {
                return;
            }

            int count = 0;
            foreach (object editorObject in scope())
            {
                IEditor editor = editorOf(editorObject);
                int found = editor.Text.LastIndexOf(find, StringComparison.OrdinalIgnoreCase);
                while (found >= 0)
                {
                    editor.Replace(found, find.Length, replaceTextBox.Text);
                    count++;
                    found = found == 0 ? -1 : editor.Text.LastIndexOf(find, found - 1, StringComparison.OrdinalIgnoreCase);
                }
            }
            statusTextBlock.Text = count == 0 ? "No match found." : count + " replaced.";
        }
    }
}
