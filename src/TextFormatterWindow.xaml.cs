/*
 * Prepares two-language subtitle text before it becomes a cue. Two AvalonEdit editors hold one
 * language each, and every SettingsWindow.lines consecutive lines form one slide, which a custom
 * margin numbers and a background renderer stripes. Moving the caret turns the matching slide of
 * both languages into XAML through a Syncfusion rich text box and stores it in a shared
 * CueEntryText, the same object that setupOutputs hands to the output windows it builds. General
 * and display settings live in static fields of SettingsWindow and DisplayWindow and go to and
 * from binary files whose field order must match on both sides. Finishing cuts both editors into
 * slides, turns each pair into a CueEntryText and passes the resulting Cue to a new MainWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using Supertitle.Properties;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Linq;
using System.Globalization;
using Syncfusion.Windows.Controls.RichTextBoxAdv;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using Microsoft.Win32;
using FindReplace;
using System.Collections.ObjectModel;
using ICSharpCode.AvalonEdit.Rendering;

namespace Supertitle
{
    /// <summary>
    /// Interaction logic for TextFormatterWindow.xaml
    /// </summary>
    public partial class TextFormatterWindow : Window
    {
        /// <summary>
        /// The one entry that holds the XAML of the slide under the caret; caretPositionChanged and
        /// setupOutputs overwrite its text1 and text2, and setupOutputs passes this same object to
        /// every output window it creates.
        /// </summary>
        CueEntryText cueEntryText;
        /// <summary>
        /// Set just before this window closes itself to open MainWindow, so that Window_Closing
        /// skips its "really close?" confirmation.
        /// </summary>
        bool continueClicked;
        
        /// <summary>
        /// Index 0 is the first language's editor and index 1 the second's; Window_Loaded adds them
        /// in that order, and the search manager receives this same collection as its editor list.
        /// </summary>
        public ObservableCollection<TextEditor> languageTextEditors { get; set; } = new ObservableCollection<TextEditor>();
        /// <summary>
        /// Zero-based slide under the caret as last computed by caretPositionChanged; setupOutputs
        /// uses it to fill newly created output windows.
        /// </summary>
        int lastSlide;
        
        /// <summary>
        /// Find and replace manager; Window_Loaded wires it to the editors, and
        /// contentTextEditor_GotFocus keeps it pointed at whichever editor has focus.
        /// </summary>
        FindReplaceMgr frm = new FindReplaceMgr();
        IEditorConverter iec = new IEditorConverter();
        /// <summary>
        /// Output windows created by setupOutputs; they are closed and replaced whenever the
        /// display layout is rebuilt, and closed when this window closes.
        /// </summary>
        public List<OutputWindow> outputs = new List<OutputWindow>();

        /// <summary>
        /// Sets the not-authenticated title and subscribes to two events; Window_Closing
        /// unsubscribes both, and the titleUpdate subscription matters because it is a static event
        /// that would otherwise keep referencing this window.
        /// </summary>
        public TextFormatterWindow()
        {
            InitializeComponent();
            Title = "Supertitle " + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision + " " + (string)FindResource("MainWindow_NotAuthenticated") + " | " + (string)FindResource("TextFormatterWindow_TextPreperation");
            cueEntryText = new CueEntryText();
            // Shows any exception that reaches the UI dispatcher in a message box instead of
            // letting it end the application.
            Dispatcher.UnhandledException += dispatcherUnhandledException;
            SettingsWindow.titleUpdate += updateTitle;
        }

        /// <summary>
        /// Switches the title to its authenticated form and hides the authenticate menu item; it
        /// runs at load and on each authenticationChanged event, and it changes nothing when the
        /// application is not authenticated.
        /// </summary>
        private void handleAuthentication()
        {
            if (((App)System.Windows.Application.Current).authenticated)
            {
                Title = "Supertitle " + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision + " " + (string)FindResource("MainWindow_Authenticated") + " | " + (string)FindResource("TextFormatterWindow_TextPreperation");
                authenticateMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        private void dispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show(string.Format((string)FindResource("MessageBox_ErrorMsg2") + "{0}", e.Exception.Message), (string)FindResource("MessageBox_Error"));
            // Marking the exception as handled keeps the dispatcher, and with it the application,
            // running after the message.
            e.Handled = true;
        }

        /// <summary>
        /// Rebuilds the whole title from the version numbers, the current authentication state and
        /// the text-preparation label; called through the static SettingsWindow.titleUpdate event.
        /// </summary>
        public void updateTitle()
        {
            App app = (App)System.Windows.Application.Current;
            Title = "Supertitle " + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision + " ";
            Title += app.authenticated ? (string)FindResource("MainWindow_Authenticated") : (string)FindResource("MainWindow_NotAuthenticated");
            Title += " | " + (string)FindResource("TextFormatterWindow_TextPreperation");
        }
        
        /// <summary>
        /// A line whose whole text equals this string ends the current slide early in
        /// getLanguageTexts and getLanguageText; the string must fill the line by itself, because
        /// the comparison is exact.
        /// </summary>
        public const string slideSeparator = "﹋"; 
        const string xamlStart = "<Paragraph xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xml:space=\"preserve\"><Run>";
        const string xamlEnd = "</Run></Paragraph>";
        /// <summary>
        /// Closes the open run, adds a line break and opens a new run, so xamlStart + "a" +
        /// xamlNewLine + "b" + xamlEnd describes one paragraph that shows "a" and "b" on two lines.
        /// </summary>
        const string xamlNewLine = "</Run><LineBreak/><Run>";

        /// <summary>
        /// Left margin that numbers slides instead of lines: it draws a number only beside the
        /// first document line of each slide.
        /// </summary>
        class SlideNumberMargin : LineNumberMargin
        {

            protected override void OnRender(DrawingContext drawingContext)
            {
                var textView = this.TextView;
                // Nothing is drawn until the view is attached to a scroll owner and its visual
                // lines are valid, because the positions below come from those visual lines.
                if (textView != null && textView.ScrollOwner != null && textView.VisualLinesValid)
                {
                    // Read on every render, so a changed lines setting takes effect at the next
                    // redraw; it is a divisor below and has to be above zero.
                    int lines = SettingsWindow.lines;
                    var size = this.RenderSize;

                    System.Windows.Media.Brush brush = (System.Windows.Media.Brush)GetValue(System.Windows.Controls.Control.ForegroundProperty);
                    foreach (VisualLine line in textView.VisualLines)
                    {
                        var rt = BackgroundGeometryBuilder.GetRectsFromVisualSegment(textView, line, 0, 256 ).First();


                        var currentLine = line.FirstDocumentLine.LineNumber - 1;
                        if (currentLine % lines == 0)
                        {
                            int number = currentLine / lines + 1;

                            // The typeface and emSize used here are the fields this class inherits
                            // from LineNumberMargin, so the slide numbers match the editor's own
                            // line-number style.
                            var formatted = new FormattedText(number.ToString(CultureInfo.CurrentCulture), CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, typeface, emSize, brush);

                            double y = line.GetTextLineVisualYPosition(line.TextLines[0], VisualYPosition.TextTop);

                            // The text is right-aligned against the margin width, and the view's
                            // vertical scroll offset is subtracted to turn the document-relative
                            // top of the line into a margin coordinate.
                            drawingContext.DrawText(formatted, new System.Windows.Point(size.Width - formatted.Width, y - textView.VerticalOffset));
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Background layer that paints each slide's lines in one of two alternating colours and
        /// draws a black line under the last line of every slide, so slide boundaries are visible
        /// while typing.
        /// </summary>
        class SlideBackgroundRenderer : IBackgroundRenderer
        {
            System.Windows.Media.Pen backgroundPen1 = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 102, 85)), 1);
            System.Windows.Media.Pen backgroundPen2 = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 85, 85)), 1);
            System.Windows.Media.Pen separatorPen = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Colors.Black), 2);

            public KnownLayer Layer
            {
                get
                {
                    return KnownLayer.Background;
                }
            }


            public void Draw(TextView textView, DrawingContext drawingContext)
            {
                // SettingsWindow.lines is the slide height in lines and, as a divisor below, has
                // to be above zero.
                int lines = SettingsWindow.lines;
                if (textView != null && textView.ScrollOwner != null)
                {

                    foreach (VisualLine line in textView.VisualLines)
                    {
                        // Only the height and top of the first rectangle of the line are used; the
                        // fill always spans the full width of the view.
                        System.Windows.Rect rt = BackgroundGeometryBuilder.GetRectsFromVisualSegment(textView, line, 0, 512).First();
                        var currentLine = line.FirstDocumentLine.LineNumber;

                        if (((currentLine - 1) / lines) % 2 == 0)
                            drawingContext.DrawRectangle(backgroundPen1.Brush, backgroundPen1, new Rect(0, rt.Top, textView.ActualWidth, rt.Height));
                        else
                            drawingContext.DrawRectangle(backgroundPen2.Brush, backgroundPen2, new Rect(0, rt.Top, textView.ActualWidth, rt.Height));

                        if (((currentLine - 1) % lines) == lines - 1)
                        {
                            // The separator sits one unit above the bottom of the line's
                            // rectangle, inside the line's own area.
                            var seperatorStart = new System.Windows.Point(0, rt.Top + rt.Height - 1);
                            var seperatorEnd = new System.Windows.Point(textView.ActualWidth, seperatorStart.Y);
                            drawingContext.DrawLine(separatorPen, seperatorStart, seperatorEnd);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// A WPF unit is 1/96 inch and a point 1/72 inch, so points = pixels × 0.75 and pixels =
        /// points × 4/3; for example 16 pixels is 12 points.
        /// </summary>
        public const double pixelToPoint = 0.75d;
        public const double pointToPixel = 1.33333333333333333333333333333;

        /// <summary>
        /// Finishes setting up the window once its controls exist: slide margins and renderers on
        /// both editors, caret tracking, find and replace, authentication display, window bounds,
        /// and the general and display settings files.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SlideNumberMargin snm1 = new SlideNumberMargin();
            snm1.Margin = new System.Windows.Thickness(0, 0, 5, 0);
            // Inserting at index 0 puts the slide numbers to the left of the editor's other
            // margins.
            contentTextEditor1.TextArea.LeftMargins.Insert(0, snm1);
            SlideNumberMargin snm2 = new SlideNumberMargin();
            snm2.Margin = new System.Windows.Thickness(0, 0, 5, 0);
            contentTextEditor2.TextArea.LeftMargins.Insert(0, snm2);
            // The editors are added in language order, so index 0 and 1 in languageTextEditors
            // match the language numbers used throughout the class.
            languageTextEditors.Add(contentTextEditor1);
            languageTextEditors.Add(contentTextEditor2);

            contentTextEditor1.TextArea.TextView.BackgroundRenderers.Add(new SlideBackgroundRenderer());
            contentTextEditor2.TextArea.TextView.BackgroundRenderers.Add(new SlideBackgroundRenderer());

            // Each caret handler passes its own language number, so the slide that
            // caretPositionChanged renders is computed from the editor in which the caret moved.
            contentTextEditor1.TextArea.Caret.PositionChanged += contentTextEditor1_CaretPositionChanged;
            contentTextEditor2.TextArea.Caret.PositionChanged += contentTextEditor2_CaretPositionChanged;


            // The manager starts on the first editor and searches only the current editor;
            // contentTextEditor_GotFocus later moves CurrentEditor to whichever editor has focus.
            this.frm.InterfaceConverter = this.iec;
            this.frm.CurrentEditor = this.languageTextEditors[0];
            this.frm.Editors = this.languageTextEditors;
            this.frm.SearchIn = FindReplaceMgr.SearchScope.CurrentEditor;
            this.frm.ShowSearchIn = true;
            this.frm.AllowReplace = true;
            this.frm.OwnerWindow = this;

            // Adding the manager's bindings to the window makes the find, replace and find-next
            // commands work from anywhere in this window.
            this.CommandBindings.Add(this.frm.FindBinding);
            this.CommandBindings.Add(this.frm.ReplaceBinding);
            this.CommandBindings.Add(this.frm.FindNextBinding);

            handleAuthentication();
            ((App)System.Windows.Application.Current).authenticationChanged += handleAuthentication;

            System.Drawing.Rectangle bounds = Screen.PrimaryScreen.WorkingArea;

            // Saved bounds are used only when a positive width and height were stored, which
            // Window_Closing does on every confirmed close; otherwise the window fills the primary
            // screen's working area.
            if (Settings.Default.FormatterWidth > 0 && Settings.Default.FormatterHeight > 0)
            {
                this.Top = Settings.Default.FormatterTop;
                this.Left = Settings.Default.FormatterLeft;
                this.Height = Settings.Default.FormatterHeight;
                this.Width = Settings.Default.FormatterWidth;
                if (Settings.Default.FormatterMaximized)
                {
                    this.WindowState = System.Windows.WindowState.Maximized;
                }
            }
            else
            {
                this.Width = bounds.Width;
                this.Height = bounds.Height;
                this.Top = bounds.Top;
                this.Left = bounds.Left;
                this.WindowState = System.Windows.WindowState.Normal;
            }
 
            // The file name is relative, so it is looked up in the process's current directory;
            // any failure to read or apply it is ignored and the current values stay.
            if (File.Exists("settings.stg"))
            {
                try
                {
                    loadGeneralSettings(File.Open("settings.stg", FileMode.Open, FileAccess.Read));
                    updateSettings();
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    // With no settings file present, the current values are written to a new file;
                    // CreateNew fails if the file has appeared meanwhile, and that failure is
                    // ignored too.
                    saveGeneralSettings(File.Open("settings.stg", FileMode.CreateNew, FileAccess.Write));
                }
                catch (Exception) { }
            }

            // A saved display layout is loaded and turned into output windows; without one, the
            // display dialog opens straight away.
            if (File.Exists("display.std"))
            {
                try
                {
                    loadDisplaySettings(File.Open("display.std", FileMode.Open, FileAccess.Read));
                    setupOutputs();
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    // A null sender tells displayMenuItem_Click to place the dialog at a fixed
                    // spot, since the mouse position means nothing during loading.
                    displayMenuItem_Click(null, null);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Both the command and the menu item lead to open, which leaves text preparation for the
        /// main window with an empty cue.
        /// </summary>
        public void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            open();
        }

        private void openMenuItem_Click(object sender, RoutedEventArgs e)
        {
            open();
        }

        /// <summary>
        /// continueClicked is set before Close so that Window_Closing lets the window go without
        /// asking; the empty cue is handed over after this window has closed.
        /// </summary>
        private void open()
        {
            Cue cue = new Cue();
            MainWindow mw = new MainWindow();
            mw.Show();
            continueClicked = true;
            this.Close();
            mw.insertCue(cue);
        }

        /// <summary>
        /// Import commands and menu items pass 0 for the first language and 1 for the second; the
        /// number indexes languageTextEditors.
        /// </summary>
        public void Import1_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            import(0);
        }

        public void Import2_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            import(1);
        }

        private void importMenuItem1_Click(object sender, RoutedEventArgs e)
        {
            import(0);
        }

        private void importMenuItem2_Click(object sender, RoutedEventArgs e)
        {
            import(1);
        }

        /// <summary>
        /// Puts a text file into the editor of the language, its lines ending as the editor's do.
        /// </summary>
        private void import(int language)
        {
            // The dialog starts in the last folder used for opening, and that folder is updated as
            // soon as a file is chosen, even if reading it then fails.
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.InitialDirectory = SettingsWindow.lastOpenFolder;
            fileDialog.Filter = "Text file (*.txt)|*.txt";
            if (fileDialog.ShowDialog() == true)
            {
                SettingsWindow.lastOpenFolder = Path.GetDirectoryName(fileDialog.FileName);
                try
                {
                    // Joining with Environment.NewLine replaces the file's line endings with the
                    // ones getLanguageTexts and getLanguageText split on, whatever ending the file
                    // used; read errors only show a message and leave the editor as it was.
                    languageTextEditors[language].Text = string.Join(Environment.NewLine, File.ReadAllLines(fileDialog.FileName));
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, (string)FindResource("MessageBox_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void ExportText_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            exportText();
        }

        private void exportTextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            exportText();
        }

        /// <summary>
        /// Saves each language to its own text file through two dialogs in a row, first language 0
        /// and then language 1; cancelling or failing the first still shows the second.
        /// </summary>
        private void exportText()
        {
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.InitialDirectory = SettingsWindow.lastSaveFolder;
            fileDialog.Filter = "Text file (*.txt)|*.txt";
            fileDialog.Title = (string)FindResource("MainWindow_SaveFirstAsWordDoc");
            if (fileDialog.ShowDialog() == true)
            {
                SettingsWindow.lastSaveFolder = Path.GetDirectoryName(fileDialog.FileName);
                try
                {
                    // The editor text is written as it is, with its line endings and any
                    // slide-separator lines included.
                    File.WriteAllText(fileDialog.FileName, languageTextEditors[0].Text);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, (string)FindResource("MessageBox_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.InitialDirectory = SettingsWindow.lastSaveFolder;
            fileDialog.Filter = "Text file (*.txt)|*.txt";
            fileDialog.Title = (string)FindResource("MainWindow_SaveSecondAsWordDoc");
            if (fileDialog.ShowDialog() == true)
            {
                SettingsWindow.lastSaveFolder = Path.GetDirectoryName(fileDialog.FileName);
                try
                {
                    File.WriteAllText(fileDialog.FileName, languageTextEditors[1].Text);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, (string)FindResource("MessageBox_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Both caret handlers forward to caretPositionChanged with their editor's language number.
        /// </summary>
        private void contentTextEditor1_CaretPositionChanged(object sender, EventArgs e)
        {
            caretPositionChanged(0);
        }

        private void contentTextEditor2_CaretPositionChanged(object sender, EventArgs e)
        {
            caretPositionChanged(1);
        }
        
        /// <summary>
        /// Works out which slide the caret is on and renders that slide of both languages into
        /// cueEntryText as XAML. Plain slide text is loaded into a Syncfusion rich text box as
        /// HTML, the document-wide paragraph and character formats are set from SettingsWindow, and
        /// the result is saved as XAML.
        /// </summary>
        private void caretPositionChanged(int language)
        {
            TextEditor contentTextEditor1 = languageTextEditors[0];
            TextEditor contentTextEditor2 = languageTextEditors[1];
            int slide = ((language == 0 ? contentTextEditor1.TextArea.Caret.Line : contentTextEditor2.TextArea.Caret.Line) - 1) / SettingsWindow.lines;
            lastSlide = slide;

            string content1 = getLanguageText(0, slide);
            string content2 = getLanguageText(1, slide);

            SfRichTextBoxAdvExtension rt1 = new SfRichTextBoxAdvExtension();
            rt1.FontFamily = SettingsWindow.font;
            rt1.FontSize = SettingsWindow.fontSize;
            rt1.FontStyle = SettingsWindow.fontStyle;
            rt1.FontWeight = SettingsWindow.fontWeight;
            // Font settings on the control are set before loading so the loaded document starts
            // from them; the document formats below are then set explicitly too.
            rt1.Load(new MemoryStream(Encoding.UTF8.GetBytes(content1)), FormatType.Html);

            rt1.Document.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
            rt1.Document.ParagraphFormat.BeforeSpacing = 0;
            rt1.Document.ParagraphFormat.AfterSpacing = 0;
            rt1.Document.CharacterFormat.FontFamily = SettingsWindow.font;
            rt1.Document.CharacterFormat.FontSize = SettingsWindow.fontSize;
            rt1.Document.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
            rt1.Document.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
            rt1.Document.CharacterFormat.FontColor = SettingsWindow.textColor;

            // The save leaves the stream positioned at its end, so it is rewound before reading;
            // disposing the reader also disposes the memory stream.
            Stream stream = new MemoryStream();
            rt1.Save(stream, FormatType.Xaml);
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream))
            {
                cueEntryText.text1 = reader.ReadToEnd();
            }

            // The same control is reused for the second language: loading replaces the first
            // document, so all formats are set again before saving.
            rt1.Load(new MemoryStream(Encoding.UTF8.GetBytes(content2)), FormatType.Html);
            rt1.Document.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
            rt1.Document.ParagraphFormat.BeforeSpacing = 0;
            rt1.Document.ParagraphFormat.AfterSpacing = 0;
            rt1.Document.CharacterFormat.FontFamily = SettingsWindow.font;
            rt1.Document.CharacterFormat.FontSize = SettingsWindow.fontSize;
            rt1.Document.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
            rt1.Document.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
            rt1.Document.CharacterFormat.FontColor = SettingsWindow.textColor;

            stream = new MemoryStream();
            rt1.Save(stream, FormatType.Xaml);
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream))
            {
                cueEntryText.text2 = reader.ReadToEnd();
            }
        }

        private void contentTextEditor1_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            handlePreviewKeyDown(e, 0);
        }
        
        private void contentTextEditor2_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            handlePreviewKeyDown(e, 1);
        }

        /// <summary>
        /// Return without Shift jumps to the start of the next slide by inserting just enough line
        /// breaks; Shift+Return inserts a single line break. Any selection is removed first in both
        /// cases, and the key is marked handled so the editor does not add a line break of its own.
        /// </summary>
        private void handlePreviewKeyDown(System.Windows.Input.KeyEventArgs e, int language)
        {
            TextEditor contentTextEditor = languageTextEditors[language];
            if (e.Key == Key.Return)
            {
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                {
                    int offset = contentTextEditor.CaretOffset;
                    DocumentLine currentLine = contentTextEditor.Document.GetLineByOffset(offset);
                    int lines = SettingsWindow.lines;
                    int missingLines = lines - ((currentLine.LineNumber - 1) % lines);
                    StringBuilder builder = new StringBuilder();
                    for (int i = 0; i < missingLines; i++)
                        builder.AppendLine();

                    // With a selection, the insert point becomes its start, since the caret may
                    // sit at either end and the selected text is removed first.
                    if (contentTextEditor.SelectionLength > 0)
                    {
                        offset = contentTextEditor.SelectionStart;
                        contentTextEditor.Document.Replace(contentTextEditor.SelectionStart, contentTextEditor.SelectionLength, "");
                    }

                    // AppendLine uses Environment.NewLine, the same ending the slide splitting
                    // looks for, so the inserted breaks count as slide lines.
                    contentTextEditor.Document.Insert(offset, builder.ToString());
                    contentTextEditor.TextArea.Caret.BringCaretToView();
                    e.Handled = true;
                }
                else
                {
                    if (contentTextEditor.SelectionLength > 0)
                    {
                        contentTextEditor.Document.Replace(contentTextEditor.SelectionStart, contentTextEditor.SelectionLength, "");
                    }

                    contentTextEditor.Document.Insert(contentTextEditor.CaretOffset, Environment.NewLine);
                    contentTextEditor.TextArea.Caret.BringCaretToView();
                    e.Handled = true;
                }
            }
        }
        
        /// <summary>
        /// Opens the settings dialog, first asking for the password when one is required. The
        /// password dialog repeats until the encrypted input equals the stored passwordString or
        /// the user cancels it.
        /// </summary>
        private void settingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Point pt = Mouse.GetPosition(this);
            bool cancel = false;
            bool proceed = !SettingsWindow.passwordRequired;
            while (!proceed && !cancel)
            {
                PasswordInput passwordInput = new PasswordInput();
                passwordInput.Owner = GetWindow(this);
                passwordInput.Left = Left + pt.X;
                passwordInput.Top = Top + pt.Y;
                if (passwordInput.ShowDialog() == true)
                {
                    proceed = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                }
                else
                    cancel = true;
            }

            if (proceed)
            {
                // Output windows lose Topmost while the dialog is open so they do not stay above
                // it; it is set again afterwards whatever the dialog's result.
                foreach (OutputWindow output in outputs)
                {
                    if (output != null)
                        output.Topmost = false;
                }

                SettingsWindow settingsWindow = new SettingsWindow();
                settingsWindow.Owner = GetWindow(this);
                settingsWindow.Left = Left + pt.X;
                settingsWindow.Top = Top + pt.Y;
                // Only a confirmed dialog pushes the new settings to both editors and to every
                // output window.
                if (settingsWindow.ShowDialog() == true)
                {
                    updateSettings();
                    
                    foreach (OutputWindow output in outputs)
                    {
                        if (output != null)
                            output.updateSettings();
                    }
                }

                foreach (OutputWindow output in outputs)
                {
                    if (output != null)
                        output.Topmost = true;
                }
            }
        }

        /// <summary>
        /// Opens the display layout dialog behind the same password check as the settings dialog. A
        /// confirmed dialog rebuilds all output windows through setupOutputs; otherwise the
        /// existing outputs get Topmost back.
        /// </summary>
        private void displayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Point pt = Mouse.GetPosition(this);
            bool cancel = false;
            bool proceed = !SettingsWindow.passwordRequired;
            while (!proceed && !cancel)
            {
                PasswordInput passwordInput = new PasswordInput();
                passwordInput.Owner = GetWindow(this);
                passwordInput.Left = Left + pt.X;
                passwordInput.Top = Top + pt.Y;
                if (passwordInput.ShowDialog() == true)
                {
                    proceed = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                }
                else
                    cancel = true;
            }

            if (proceed)
            {
                foreach (OutputWindow output in outputs)
                {
                    if (output != null)
                        output.Topmost = false;
                }

                DisplayWindow displayWindow = new DisplayWindow();
                displayWindow.Owner = GetWindow(this);
                displayWindow.Left = Left + pt.X;
                displayWindow.Top = Top + pt.Y;
                // A null sender comes from Window_Loaded on first start, where the dialog is
                // placed at a fixed position instead of beside the mouse.
                if (sender == null)
                {
                    displayWindow.Left = 600;
                    displayWindow.Top = 100;
                }

                if (displayWindow.ShowDialog() == true)
                {
                    // setupOutputs replaces every output window with new Topmost ones, so the
                    // Topmost restore below is not needed on this path.
                    setupOutputs();
                    return;
                }

                foreach (OutputWindow output in outputs)
                {
                    if (output != null)
                        output.Topmost = true;
                }

            }
        }

        /// <summary>
        /// Closes all current output windows and creates one new output window for each display
        /// matrix that has at least one placement, filled with the current slide. Then only the
        /// editor columns of languages that some created output shows stay visible.
        /// </summary>
        private void setupOutputs()
        {
            foreach (OutputWindow output in outputs)
            {
                if (output != null)
                {
                    // preventClosing is cleared before each Close call; the list is emptied
                    // afterwards so closed windows are not handled again.
                    output.preventClosing = false;
                    output.Close();
                }
            }

            outputs.Clear();

            int displayElementWidth = DisplayWindow.elementDimension;
            int displayElementHeight = DisplayWindow.elementDimension;

            // The text comes from lastSlide, so new outputs show the slide last reached by the
            // caret, or slide 0 before the caret has moved.
            string content1 = getLanguageText(0, lastSlide);
            string content2 = getLanguageText(1, lastSlide);

            SfRichTextBoxAdvExtension rt1 = new SfRichTextBoxAdvExtension();
            rt1.FontFamily = SettingsWindow.font;
            rt1.FontSize = SettingsWindow.fontSize;
            rt1.FontStyle = SettingsWindow.fontStyle;
            rt1.FontWeight = SettingsWindow.fontWeight;

            rt1.Load(new MemoryStream(Encoding.UTF8.GetBytes(content1)), FormatType.Html);

            // Unlike caretPositionChanged, formats are set on each paragraph and span of the first
            // section, so every loaded run carries the configured font, size, style, weight and
            // colour.
            foreach (Node node in rt1.Document.Sections.First().Blocks)
            {
                if (node is ParagraphAdv)
                {
                    ParagraphAdv paragraph = (ParagraphAdv)node;
                    paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                    paragraph.ParagraphFormat.BeforeSpacing = 0;
                    paragraph.ParagraphFormat.AfterSpacing = 0;
                    foreach (Node anInline in paragraph.Inlines)
                    {
                        if (anInline is SpanAdv)
                        {
                            SpanAdv spanAdv = (SpanAdv)anInline;
                            spanAdv.CharacterFormat.FontFamily = SettingsWindow.font;
                            spanAdv.CharacterFormat.FontSize = SettingsWindow.fontSize;
                            spanAdv.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                            spanAdv.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
                            spanAdv.CharacterFormat.FontColor = SettingsWindow.textColor;
                        }
                    }
                }
            }

            // The same save, rewind and read sequence as in caretPositionChanged; disposing the
            // reader also disposes the stream.
            Stream stream = new MemoryStream();
            rt1.Save(stream, FormatType.Xaml);
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream))
            {
                cueEntryText.text1 = reader.ReadToEnd();
            }

            rt1.Load(new MemoryStream(Encoding.UTF8.GetBytes(content2)), FormatType.Html);

            foreach (Node node in rt1.Document.Sections.First().Blocks)
            {
                if (node is ParagraphAdv)
                {
                    ParagraphAdv paragraph = (ParagraphAdv)node;
                    paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                    paragraph.ParagraphFormat.BeforeSpacing = 0;
                    paragraph.ParagraphFormat.AfterSpacing = 0;
                    foreach (Node anInline in paragraph.Inlines)
                    {
                        if (anInline is SpanAdv)
                        {
                            SpanAdv spanAdv = (SpanAdv)anInline;
                            spanAdv.CharacterFormat.FontFamily = SettingsWindow.font;
                            spanAdv.CharacterFormat.FontSize = SettingsWindow.fontSize;
                            spanAdv.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                            spanAdv.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
                            spanAdv.CharacterFormat.FontColor = SettingsWindow.textColor;
                        }
                    }
                }
            }

            stream = new MemoryStream();
            rt1.Save(stream, FormatType.Xaml);
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream))
            {
                cueEntryText.text2 = reader.ReadToEnd();
            }
            
            // These record whether any created output shows each language; matrices without
            // placements are skipped and do not count.
            bool lang1 = false;
            bool lang2 = false;

            foreach (DisplayWindow.DisplayMatrix displayMatrix in DisplayWindow.displayMatrices)
            {
                if (displayMatrix.placements.Count > 0)
                {
                    OutputWindow outputWindow = new OutputWindow(displayMatrix);

                    outputWindow.Topmost = true;
                    // Every output window gets the same cueEntryText object.
                    outputWindow.setContent(cueEntryText);
                    outputWindow.updateSettings();
                    System.Drawing.Rectangle bounds = Screen.PrimaryScreen.WorkingArea;
                    // Size is one element dimension per matrix cell plus two tool-window caption
                    // heights; with elementDimension = 100 and a 4 by 2 matrix the window is 400
                    // wide and 200 + 2 × caption height tall.
                    outputWindow.Width = displayElementWidth * displayMatrix.dimensionX;
                    outputWindow.Height = displayElementHeight * displayMatrix.dimensionY + 2 * SystemInformation.ToolWindowCaptionHeight;
                    // Every output window opens at the top-left corner of the primary screen's
                    // working area.
                    outputWindow.Top = bounds.Top;
                    outputWindow.Left = bounds.Left;
                    outputWindow.Show();
                    outputs.Add(outputWindow);

                    if (displayMatrix.language1)
                        lang1 = true;
                    if (displayMatrix.language2)
                        lang2 = true;
                }
                
            }
            // With no created outputs both flags stay false and both editor columns are collapsed.
            showLanguages(lang1, lang2);
        }

        /// <summary>
        /// A visible language gets a star-sized column, so two visible columns share the width
        /// equally; a hidden one is collapsed and its column set to width 0 so it takes no room.
        /// </summary>
        private void showLanguages(bool visibility1, bool visibility2)
        {
            if (visibility1)
            {
                language1Container.Visibility = Visibility.Visible;
                language1ColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                language1Container.Visibility = Visibility.Collapsed;
                language1ColumnDefinition.Width = new GridLength(0);
            }
            if (visibility2)
            {
                language2Container.Visibility = Visibility.Visible;
                language2ColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                language2Container.Visibility = Visibility.Collapsed;
                language2ColumnDefinition.Width = new GridLength(0);
            }
        }

        /// <summary>
        /// Writes the current general settings to a file chosen by the user; the dialog starts in
        /// the application's base folder and write errors only show a message.
        /// </summary>
        private void saveGeneralMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            fileDialog.Filter = "Supertitle General Settings file (*.stg)|*.stg";
            if (fileDialog.ShowDialog() == true)
            {
                try
                {
                    saveGeneralSettings(fileDialog.OpenFile());
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, (string)FindResource("MessageBox_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the version header first and then each setting in a fixed order that
        /// loadGeneralSettings reads back field by field, so any field added here must be added
        /// there at the same position. The writer's using block also disposes the passed stream.
        /// </summary>
        private void saveGeneralSettings(Stream stream)
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // The header plus the dotted version lets loadGeneralSettings tell newer files
                // from ones that begin directly with the font name.
                writer.Write(App.versionHeader + App.versionMajor + '.' + App.versionMinor + '.' + App.versionRevision);
                writer.Write(SettingsWindow.font.ToString());
                writer.Write(SettingsWindow.fontSize);
                writer.Write(SettingsWindow.pageSpacingTop);
                writer.Write(SettingsWindow.lineSpacing);
                writer.Write(SettingsWindow.defaultLanguageIndex);
                writer.Write(SettingsWindow.fontWeight == FontWeights.Bold);
                writer.Write(SettingsWindow.fontStyle == FontStyles.Italic);
                // The alignment enum and the transition below are stored as single bytes and cast
                // back on load.
                writer.Write((byte)SettingsWindow.textAlignment);
                System.Windows.Media.Color color = SettingsWindow.textColor;
                writer.Write(color.R);
                writer.Write(color.G);
                writer.Write(color.B);
                writer.Write((byte)SettingsWindow.defaultTransition);
                writer.Write(SettingsWindow.defaultTransitionTime);
                writer.Write(SettingsWindow.defaultBrightness);
                writer.Write(SettingsWindow.lines);
                writer.Write(SettingsWindow.passwordRequired);
                // The already encrypted password string is stored as it is, and the password
                // checks compare against this same stored form.
                writer.Write(SettingsWindow.passwordString);
                writer.Write(SettingsWindow.dmxBrightnessUniverse);
                writer.Write(SettingsWindow.dmxBrightnessChannel);
                writer.Write(SettingsWindow.dmxRGBUniverse);
                writer.Write(SettingsWindow.dmxRedChannel);
                writer.Write(SettingsWindow.dmxGreenChannel);
                writer.Write(SettingsWindow.dmxBlueChannel);
                writer.Write(SettingsWindow.dmxControlUniverse);
                writer.Write(SettingsWindow.dmxPreviousChannel);
                writer.Write(SettingsWindow.dmxNextChannel);
                writer.Write(SettingsWindow.dmxStartChannel);
            }
        }
        
        /// <summary>
        /// Loads general settings from a chosen file after the password check and a confirmation;
        /// any read failure shows a generic error message instead of the exception text.
        /// </summary>
        private void loadGeneralMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Point pt = Mouse.GetPosition(this);
            bool cancel = false;
            bool proceed = !SettingsWindow.passwordRequired;
            while (!proceed && !cancel)
            {
                PasswordInput passwordInput = new PasswordInput();
                passwordInput.Owner = GetWindow(this);
                passwordInput.Left = Left + pt.X;
                passwordInput.Top = Top + pt.Y;
                if (passwordInput.ShowDialog() == true)
                {
                    proceed = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                }
                else
                    cancel = true;
            }

            if (proceed)
            {
                if (System.Windows.MessageBox.Show((string)FindResource("MessageBox_OverwrideGeneralSettings"), (string)FindResource("MessageBox_Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
                    fileDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    fileDialog.Filter = "Supertitle General Settings file (*.stg)|*.stg";
                    if (fileDialog.ShowDialog() == true)
                    {
                        try
                        {
                            loadGeneralSettings(fileDialog.OpenFile());
                        }
                        catch (Exception)
                        {
                            System.Windows.MessageBox.Show((string)FindResource("MessageBox_ErrorMsg1"), (string)FindResource("MessageBox_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads settings in the order saveGeneralSettings writes them and stores each into
        /// SettingsWindow, then applies them to the editors and switches the UI language. The
        /// reader's using block disposes the stream; a file that ends early throws, and fields
        /// already read stay changed.
        /// </summary>
        private void loadGeneralSettings(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // These defaults hold for files without a version header and for missing version
                // parts, so a headerless file is treated as 1.0.0.
                string versionMajor = "1";
                string versionMinor = "0";
                string versionRevision = "0";
                System.Windows.Media.FontFamily font = null;

                // The first string is either the version header followed by the version, or, in
                // files without a header, the font name itself.
                string firstRead = reader.ReadString();
                if (firstRead.StartsWith(App.versionHeader))
                {
                    // For a first string of the header followed by "1.2.0" this splits into "1",
                    // "2" and "0"; missing parts keep their defaults.
                    string[] versions = firstRead.Substring(App.versionHeader.Length).Split('.');
                    if (versions.Length > 0)
                    {
                        versionMajor = versions[0];
                        if (versions.Length > 1)
                        {
                            versionMinor = versions[1];
                            if (versions.Length > 2)
                            {
                                versionRevision = versions[2];
                            }
                        }
                    }
                    font = new System.Windows.Media.FontFamily(reader.ReadString());
                }
                else
                {
                    font = new System.Windows.Media.FontFamily(firstRead);
                }

                SettingsWindow.font = font;
                SettingsWindow.fontSize = reader.ReadInt32();

                // The major and minor parts are compared as numbers. Files older than 1.2 fall back
                // to the defaults below and read no spacing or language fields.
                int.TryParse(versionMajor, out int major);
                // A part that is not a whole number parses as 0, so such a file is read as an
                // older one.
                int.TryParse(versionMinor, out int minor);
                bool isAtLeast_1_2 = major > 1 || major == 1 && minor >= 2;
                 
                if (isAtLeast_1_2)
                {
                    SettingsWindow.pageSpacingTop = reader.ReadDouble();
                    SettingsWindow.lineSpacing = reader.ReadDouble();
                    SettingsWindow.defaultLanguageIndex = reader.ReadInt32();
                }
                else
                {
                    SettingsWindow.pageSpacingTop = 0;
                    SettingsWindow.lineSpacing = 1;
                    // For older files the UI language defaults to index 1 when the current input
                    // language is German and to index 0 otherwise.
                    if (System.Windows.Forms.InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName.Equals("de"))
                        SettingsWindow.defaultLanguageIndex = 1;
                    else
                        SettingsWindow.defaultLanguageIndex = 0;
                }

                // Bold and italic are stored as booleans, so any weight other than bold and any
                // style other than italic comes back as normal.
                SettingsWindow.fontWeight = reader.ReadBoolean() ? FontWeights.Bold : FontWeights.Normal;
                SettingsWindow.fontStyle = reader.ReadBoolean() ? FontStyles.Italic : FontStyles.Normal;
                SettingsWindow.textAlignment = (System.Windows.TextAlignment)reader.ReadByte();
                byte r = reader.ReadByte();
                byte g = reader.ReadByte();
                byte b = reader.ReadByte();
                SettingsWindow.textColor = System.Windows.Media.Color.FromRgb(r, g, b);
                SettingsWindow.defaultTransition = (Transition)reader.ReadByte();
                SettingsWindow.defaultTransitionTime = reader.ReadDouble();
                SettingsWindow.defaultBrightness = reader.ReadByte();
                SettingsWindow.lines = reader.ReadInt32();
                SettingsWindow.passwordRequired = reader.ReadBoolean();
                SettingsWindow.passwordString = reader.ReadString();
                SettingsWindow.dmxBrightnessUniverse = reader.ReadInt32();
                SettingsWindow.dmxBrightnessChannel = reader.ReadInt32();
                SettingsWindow.dmxRGBUniverse = reader.ReadInt32();
                SettingsWindow.dmxRedChannel = reader.ReadInt32();
                SettingsWindow.dmxGreenChannel = reader.ReadInt32();
                SettingsWindow.dmxBlueChannel = reader.ReadInt32();
                SettingsWindow.dmxControlUniverse = reader.ReadInt32();
                SettingsWindow.dmxPreviousChannel = reader.ReadInt32();
                SettingsWindow.dmxNextChannel = reader.ReadInt32();
                // A start channel is read for files of 1.2 or later, and for 1.1 files whose
                // revision string sorts at or after "1G". Every other file gets channel 0, which keeps
                // the field count aligned with what those files hold.
                if (isAtLeast_1_2 || major >= 1 && minor >= 1 && string.Compare(versionRevision, "1G", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    SettingsWindow.dmxStartChannel = reader.ReadInt32();
                }
                else
                {
                    SettingsWindow.dmxStartChannel = 0;
                }
            }

            // The new values are applied to the editors and the UI language only after the whole
            // file has been read.
            updateSettings();
            updateLanguage();
        }

        /// <summary>
        /// Switches the UI language to the stored default language index.
        /// </summary>
        private void updateLanguage()
        {
            SettingsWindow.updateLanguage(SettingsWindow.defaultLanguageIndex);
        }

        /// <summary>
        /// Writes the current display layout to a file chosen by the user; write errors only show a
        /// message.
        /// </summary>
        private void saveDisplayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            fileDialog.Filter = "Supertitle Display Settings file (*.std)|*.std";
            if (fileDialog.ShowDialog() == true)
            {
                try
                {
                    saveDisplaySettings(fileDialog.OpenFile());
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the element size and display number, then the matrix count and each matrix with
        /// its placement count and placements, in the order loadDisplaySettings reads them. The
        /// writer's using block also disposes the passed stream.
        /// </summary>
        private void saveDisplaySettings(Stream stream)
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(DisplayWindow.elementDimension);
                writer.Write(DisplayWindow.display);

                writer.Write(DisplayWindow.displayMatrices.Count);
                foreach (DisplayWindow.DisplayMatrix displayMatrix in DisplayWindow.displayMatrices)
                {
                    writer.Write(displayMatrix.dimensionX);
                    writer.Write(displayMatrix.dimensionY);
                    writer.Write((byte)displayMatrix.languageAlignment);
                    writer.Write(displayMatrix.language1);
                    writer.Write(displayMatrix.language2);

                    writer.Write(displayMatrix.placements.Count);
                    foreach (DisplayWindow.ElementPlacement placement in displayMatrix.placements)
                    {
                        writer.Write(placement.x);
                        writer.Write(placement.y);
                        writer.Write(placement.element.x);
                        writer.Write(placement.element.y);
                    }
                }
            }
        }
        
        /// <summary>
        /// Loads a display layout from a chosen file after the password check and a confirmation;
        /// read failures show a generic error.
        /// </summary>
        private void loadDisplayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Point pt = Mouse.GetPosition(this);
            bool cancel = false;
            bool proceed = !SettingsWindow.passwordRequired;
            while (!proceed && !cancel)
            {
                PasswordInput passwordInput = new PasswordInput();
                passwordInput.Owner = GetWindow(this);
                passwordInput.Left = Left + pt.X;
                passwordInput.Top = Top + pt.Y;
                if (passwordInput.ShowDialog() == true)
                {
                    proceed = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                }
                else
                    cancel = true;
            }
            if (proceed)
            {
                if (System.Windows.MessageBox.Show((string)FindResource("MessageBox_OverwrideDisplaySettings"), (string)FindResource("MessageBox_Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
                    fileDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    fileDialog.Filter = "Supertitle Display Settings file (*.std)|*.std";
                    if (fileDialog.ShowDialog() == true)
                    {
                        try
                        {
                            loadDisplaySettings(fileDialog.OpenFile());
                        }
                        catch (Exception)
                        {
                            System.Windows.MessageBox.Show((string)FindResource("MessageBox_ErrorMsg1"), (string)FindResource("MessageBox_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the static display layout with the file's contents and rebuilds the output
        /// windows. Each count read tells how many matrices or placements follow.
        /// </summary>
        private void loadDisplaySettings(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                DisplayWindow.elementDimension = reader.ReadInt32();
                DisplayWindow.display = reader.ReadInt32();

                // The old matrices are cleared before reading, so a file that ends early leaves
                // only the matrices read so far, and the exception skips setupOutputs.
                DisplayWindow.displayMatrices.Clear();
                int displayMatricesCount = reader.ReadInt32();
                for (int m = 0; m < displayMatricesCount; m++)
                {
                    DisplayWindow.DisplayMatrix newDisplayMatrix = new DisplayWindow.DisplayMatrix();
                    newDisplayMatrix.dimensionX = reader.ReadInt32();
                    newDisplayMatrix.dimensionY = reader.ReadInt32();
                    newDisplayMatrix.languageAlignment = (System.Windows.Controls.Orientation)reader.ReadByte();
                    newDisplayMatrix.language1 = reader.ReadBoolean();
                    newDisplayMatrix.language2 = reader.ReadBoolean();
                    int placementsCount = reader.ReadInt32();
                    for (int p = 0; p < placementsCount; p++)
                    {
                        // The placement is built as a fresh default value, filled and then added,
                        // so each list entry gets its own values.
                        DisplayWindow.ElementPlacement newPlacement = default(DisplayWindow.ElementPlacement);
                        newPlacement.x = reader.ReadInt32();
                        newPlacement.y = reader.ReadInt32();
                        newPlacement.element.x = reader.ReadInt32();
                        newPlacement.element.y = reader.ReadInt32();
                        newDisplayMatrix.placements.Add(newPlacement);
                    }
                    DisplayWindow.displayMatrices.Add(newDisplayMatrix);
                }
            }
            setupOutputs();
        }

        /// <summary>
        /// Applies font family, weight and style to both editors and redraws their views so the
        /// slide margin and background pick up the current lines setting.
        /// </summary>
        public void updateSettings()
        {
            foreach (TextEditor textEditor in this.languageTextEditors)
            {
                textEditor.FontFamily = SettingsWindow.font;
                textEditor.FontWeight = SettingsWindow.fontWeight;
                textEditor.FontStyle = SettingsWindow.fontStyle;
                textEditor.TextArea.TextView.Redraw();
            }
        }

        /// <summary>
        /// Cuts one language's text into slides for finishButton_Click. With lines = 2, the text
        /// "a", "b", "c" gives slides "a\r\nb" and "c"; with lines = 3, "a", separator, "b" gives
        /// "a" and "b". A separator right after a full slide adds an empty slide.
        /// </summary>
        private List<string> getLanguageTexts(int language)
        {
            string[] lines = languageTextEditors[language].Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            int maxLines = SettingsWindow.lines;

            List<string> slides = new List<string>();
            int currentLineCount = 0;
            StringBuilder builder = new StringBuilder();

            // Slides close either on a separator line or once maxLines lines are gathered. Lines
            // past the fifth on one slide are counted but skipped, so a lines setting above 5
            // still yields at most five lines per slide.
            foreach(string line in lines)
            {
                if (line == slideSeparator)
                {
                    slides.Add(builder.ToString());
                    builder.Clear();
                    currentLineCount = 0;
                    continue;
                }
                switch(currentLineCount)
                {
                    case 0:
                        builder.Append(line);
                        break;
                    case 1:
                        builder.Append(Environment.NewLine + line);
                        break;
                    case 2:
                        builder.Append(Environment.NewLine + line);
                        break;
                    case 3:
                        builder.Append(Environment.NewLine + line);
                        break;
                    case 4:
                        builder.Append(Environment.NewLine + line);
                        break;
                    default:
                        break;
                }
                currentLineCount++;
                if (currentLineCount >= maxLines)
                {
                    slides.Add(builder.ToString());
                    builder.Clear();
                    currentLineCount = 0;
                }
            }
            // A partly filled last slide is kept; an empty text still yields one empty slide,
            // because splitting gives a single empty line.
            if (currentLineCount > 0)
            {
                slides.Add(builder.ToString());
                builder.Clear();
            }

            return slides;
        }

        /// <summary>
        /// Returns one slide of a language for display. It reads the fixed block of lines from
        /// slide × lines up to the following lines lines, so a slide past the end of the text gives
        /// an empty string.
        /// </summary>
        private string getLanguageText(int language, int slide)
        {
            string[] lines = languageTextEditors[language].Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            int maxLines = SettingsWindow.lines;

            int currentLineCount = 0;
            StringBuilder builder = new StringBuilder();

            int startLine = slide * maxLines;
            int lastLine = Math.Min(lines.Length, startLine + maxLines);

            for (int i = startLine; i < lastLine;i++)
            {
                string line = lines[i];
                if (line == slideSeparator)
                {
                    // Setting the count to maxLines makes every later line of the block fall to
                    // the default case, so text after a separator in the same block is left out.
                    currentLineCount = maxLines;
                    continue;
                }
                switch (currentLineCount)
                {
                    case 0:
                        builder.Append(line);
                        break;
                    case 1:
                        builder.Append(Environment.NewLine + line);
                        break;
                    case 2:
                        builder.Append(Environment.NewLine + line);
                        break;
                    case 3:
                        builder.Append(Environment.NewLine + line);
                        break;
                    case 4:
                        builder.Append(Environment.NewLine + line);
                        break;
                    default:
                        continue;
                }
                currentLineCount++;
            }

            return builder.ToString();
        }
        
        /// <summary>
        /// Turns both languages into a Cue with one entry per slide, up to the longer language, and
        /// opens it in a new MainWindow. A language with fewer slides gets empty text for the extra
        /// entries.
        /// </summary>
        private void finishButton_Click(object sender, RoutedEventArgs e)
        {
            Cue cue = new Cue();

            List<string> texts1 = getLanguageTexts(0);
            List<string> texts2 = getLanguageTexts(1);
            int maxIndex = Math.Max(texts1.Count, texts2.Count);

            SfRichTextBoxAdvExtension rt = new SfRichTextBoxAdvExtension();
            rt.FontFamily = SettingsWindow.font;
            rt.FontSize = SettingsWindow.fontSize;
            rt.FontStyle = SettingsWindow.fontStyle;
            rt.FontWeight = SettingsWindow.fontWeight;
            for (int i = 0; i < maxIndex; i++)
            {
                // This local entry is separate from the cueEntryText field, so building the cue
                // does not touch what the output windows hold.
                CueEntryText cueEntryText = new CueEntryText();
                cueEntryText.brightness = SettingsWindow.defaultBrightness;
                cueEntryText.transition = SettingsWindow.defaultTransition;
                cueEntryText.transitionTime = SettingsWindow.defaultTransitionTime;
                if (i < texts1.Count)
                {
                    // The slide is split and joined again with AppendLine, keeping at most its
                    // first five lines.
                    string[] split = texts1[i].Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    StringBuilder builder = new StringBuilder();
                    builder.Append(split[0]);
                    if (split.Length > 1)
                    {
                        builder.AppendLine();
                        builder.Append(split[1]);
                    }
                    if (split.Length > 2)
                    {
                        builder.AppendLine();
                        builder.Append(split[2]);
                    }
                    if (split.Length > 3)
                    {
                        builder.AppendLine();
                        builder.Append(split[3]);
                    }
                    if (split.Length > 4)
                    {
                        builder.AppendLine();
                        builder.Append(split[4]);
                    }
                    rt.Load(new MemoryStream(Encoding.UTF8.GetBytes(builder.ToString())), FormatType.Html);
                }
                else
                {
                    // Loading an empty string still gives a document, so the formatting and saving
                    // below run for the missing side too.
                    rt.Load(new MemoryStream(Encoding.UTF8.GetBytes("")), FormatType.Html);
                }

                // Formats are set per paragraph and span, as in setupOutputs, so the saved XAML of
                // every entry carries the configured settings.
                foreach (Node node in rt.Document.Sections.First().Blocks)
                {
                    if (node is ParagraphAdv)
                    {
                        ParagraphAdv paragraph = (ParagraphAdv)node;
                        paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                        paragraph.ParagraphFormat.BeforeSpacing = 0;
                        paragraph.ParagraphFormat.AfterSpacing = 0;
                        foreach (Node anInline in paragraph.Inlines)
                        {
                            if (anInline is SpanAdv)
                            {
                                SpanAdv spanAdv = (SpanAdv)anInline;
                                spanAdv.CharacterFormat.FontFamily = SettingsWindow.font;
                                spanAdv.CharacterFormat.FontSize = SettingsWindow.fontSize;
                                spanAdv.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                                spanAdv.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
                                spanAdv.CharacterFormat.FontColor = SettingsWindow.textColor;
                            }
                        }
                    }
                }

                Stream stream = new MemoryStream();
                rt.Save(stream, FormatType.Xaml);
                stream.Position = 0;
                using (StreamReader reader = new StreamReader(stream))
                {
                    cueEntryText.text1 = reader.ReadToEnd();
                }

                if (i < texts2.Count)
                {
                    string[] split = texts2[i].Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    StringBuilder builder = new StringBuilder();
                    builder.Append(split[0]);
                    if (split.Length > 1)
                    {
                        builder.AppendLine();
                        builder.Append(split[1]);
                    }
                    if (split.Length > 2)
                    {
                        builder.AppendLine();
                        builder.Append(split[2]);
                    }
                    if (split.Length > 3)
                    {
                        builder.AppendLine();
                        builder.Append(split[3]);
                    }
                    if (split.Length > 4)
                    {
                        builder.AppendLine();
                        builder.Append(split[4]);
                    }
                    rt.Load(new MemoryStream(Encoding.UTF8.GetBytes(builder.ToString())), FormatType.Html);
                }
                else
                {
                    rt.Load(new MemoryStream(Encoding.UTF8.GetBytes("")), FormatType.Html);
                }
                foreach (Node node in rt.Document.Sections.First().Blocks)
                {
                    if (node is ParagraphAdv)
                    {
                        ParagraphAdv paragraph = (ParagraphAdv)node;
                        paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                        paragraph.ParagraphFormat.BeforeSpacing = 0;
                        paragraph.ParagraphFormat.AfterSpacing = 0;
                        foreach (Node anInline in paragraph.Inlines)
                        {
                            if (anInline is SpanAdv)
                            {
                                SpanAdv spanAdv = (SpanAdv)anInline;
                                spanAdv.CharacterFormat.FontFamily = SettingsWindow.font;
                                spanAdv.CharacterFormat.FontSize = SettingsWindow.fontSize;
                                spanAdv.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                                spanAdv.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;
                                spanAdv.CharacterFormat.FontColor = SettingsWindow.textColor;
                            }
                        }
                    }
                }

                stream = new MemoryStream();
                rt.Save(stream, FormatType.Xaml);
                stream.Position = 0;
                using (StreamReader reader = new StreamReader(stream))
                {
                    cueEntryText.text2 = reader.ReadToEnd();
                }

                // Both XAML texts and the default brightness and transition are set before the
                // entry is added.
                cue.Add(cueEntryText);
            }

            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
            // continueClicked is set before Close so the closing confirmation is skipped; the cue
            // is inserted into the main window after this one has closed.
            continueClicked = true;
            this.Close();
            mainWindow.insertCue(cue);
        }
        
        /// <summary>
        /// Keeps the two editors scrolled together by copying the scrolled editor's offsets to the
        /// other one.
        /// </summary>
        private void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scroll events caused only by changes of content or viewport size carry no offset
            // change and are ignored; this also ends the echo once both editors share the same
            // offsets.
            if (e.VerticalChange == 0 && e.HorizontalChange == 0)
                return;

            if (sender == contentTextEditor1)
            {
                contentTextEditor2.ScrollToVerticalOffset(e.VerticalOffset);
                contentTextEditor2.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
            else
            {
                contentTextEditor1.ScrollToVerticalOffset(e.VerticalOffset);
                contentTextEditor1.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }

        private void contentTextEditor_GotFocus(object sender, RoutedEventArgs e)
        {
            // Find and replace follows focus, so searching in the current editor means the editor
            // focused last.
            this.frm.CurrentEditor = sender;
        }

        /// <summary>
        /// Shows the about dialog modally, placed beside the mouse pointer.
        /// </summary>
        private void aboutMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Point pt = Mouse.GetPosition(this);
            AboutWindow aboutWindow = new AboutWindow();
            aboutWindow.Owner = GetWindow(this);
            aboutWindow.Left = Left + pt.X;
            aboutWindow.Top = Top + pt.Y;
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Authentication itself is left to the application; a change reaches this window through
        /// the authenticationChanged event.
        /// </summary>
        private void authenticateMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).tryAuthentication();
        }

        /// <summary>
        /// Asks for confirmation unless the window is closing to continue into MainWindow. On a
        /// confirmed close it removes its event subscriptions, closes the output windows and saves
        /// the window bounds for the next Window_Loaded.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!continueClicked && System.Windows.MessageBox.Show((string)FindResource("MessageBox_WindowClosing"), (string)FindResource("MessageBox_Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // Any answer other than Yes cancels the close and leaves everything as it was.
                e.Cancel = true;
            }
            else
            {
                Dispatcher.UnhandledException -= dispatcherUnhandledException;
                ((App)System.Windows.Application.Current).authenticationChanged -= handleAuthentication;
                SettingsWindow.titleUpdate -= updateTitle;
                // Output windows get preventClosing cleared before Close, as in setupOutputs.
                foreach (OutputWindow output in outputs)
                {
                    if (output != null)
                    {
                        output.preventClosing = false;
                        output.Close();
                    }
                }

                // When maximized, the restore bounds are stored instead of the screen-filling
                // ones, so the next start can set the normal size and then maximize again.
                if (this.WindowState == System.Windows.WindowState.Maximized)
                {
                    Settings.Default.FormatterTop = this.RestoreBounds.Top;
                    Settings.Default.FormatterLeft = this.RestoreBounds.Left;
                    Settings.Default.FormatterHeight = this.RestoreBounds.Height;
                    Settings.Default.FormatterWidth = this.RestoreBounds.Width;
                    Settings.Default.FormatterMaximized = true;
                }
                else
                {
                    Settings.Default.FormatterTop = this.Top;
                    Settings.Default.FormatterLeft = this.Left;
                    Settings.Default.FormatterHeight = this.Height;
                    Settings.Default.FormatterWidth = this.Width;
                    Settings.Default.FormatterMaximized = false;
                }
                // Saving writes the stored bounds to the user settings that Window_Loaded reads.
                Settings.Default.Save();
            }
        }
    }
}
