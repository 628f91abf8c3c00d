using Syncfusion.Windows.Controls.RichTextBoxAdv;
using System.IO;
using System.Text;
using System.Windows;

namespace Supertitle
{
    /// <summary>
    /// A rich text box whose document can be bound as XAML: setting XAMLText loads it, and edits
    /// and applyChanges write the document back to XAMLText.
    /// </summary>
    public class SfRichTextBoxAdvExtension : SfRichTextBoxAdv
    {
        public static readonly DependencyProperty XAMLTextProperty = DependencyProperty.Register("XAMLText", typeof(string), typeof(SfRichTextBoxAdvExtension), new PropertyMetadata(null, xamlTextChanged));

        /// <summary>
        /// Set while the document is written to XAMLText, so that the change does not load it
        /// again.
        /// </summary>
        private bool writingXamlText;

        public string XAMLText
        {
            get { return (string)GetValue(XAMLTextProperty); }
            set { SetValue(XAMLTextProperty, value); }
        }

        public SfRichTextBoxAdvExtension()
        {
            ContentChanged += (sender, e) => writeXamlText();
        }

        private static void xamlTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SfRichTextBoxAdvExtension richTextBox = (SfRichTextBoxAdvExtension)d;
            if (!richTextBox.writingXamlText)
            {
                richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes((string)e.NewValue ?? "")), FormatType.Xaml);
            }
        }

        /// <summary>
        /// SetCurrentValue keeps a binding on XAMLText, and a two-way one passes the text on.
        /// </summary>
        private void writeXamlText()
        {
            MemoryStream stream = new MemoryStream();
            Save(stream, FormatType.Xaml);
            stream.Position = 0;
            writingXamlText = true;
            using (StreamReader reader = new StreamReader(stream))
            {
                SetCurrentValue(XAMLTextProperty, reader.ReadToEnd());
            }
            writingXamlText = false;
        }

        /// <summary>
        /// Writes a document that the caller restyled to XAMLText and shows it.
        /// </summary>
        public void applyChanges()
        {
            writeXamlText();
            Load(new MemoryStream(Encoding.UTF8.GetBytes(XAMLText)), FormatType.Xaml);
        }
    }
}
