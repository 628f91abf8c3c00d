// Stand-in for AvalonEdit's document classes (AvalonEdit for WPF is not served here).
// The document is the editor's TextBox text; lines are counted from its line breaks.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Document
{
    public class DocumentLine
    {
        /// <summary>
        /// 1-based.
        /// </summary>
        public int LineNumber { get; }

        internal DocumentLine(int lineNumber)
        {
            LineNumber = lineNumber;
        }
    }

    public class TextDocument
    {
        private readonly TextBox textBox;

        internal TextDocument(TextBox textBox)
        {
            this.textBox = textBox;
        }

        public DocumentLine GetLineByOffset(int offset)
        {
            return new DocumentLine(lineNumber(textBox.Text, offset));
        }

        /// <summary>
        /// The caret ends up after the inserted text.
        /// </summary>
        public void Insert(int offset, string text)
        {
            Replace(offset, 0, text);
        }

        public void Replace(int offset, int length, string text)
        {
            textBox.Select(offset, length);
            textBox.SelectedText = text;
            textBox.Select(offset + text.Length, 0);
        }

        /// <summary>
        /// The 1-based line of an offset; "\r\n", "\n" and "\r" each end a line.
        /// </summary>
        internal static int lineNumber(string text, int offset)
        {
            int line = 1;
            for (int i = 0; i < offset && i < text.Length; i++)
            {
                if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
                {
                    line++;
                }
            }
            return line;
        }
    }
}
