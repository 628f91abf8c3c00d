/*
 * Declares three routed UI commands owned by MainWindow, each with display text and a name, for
 * opening Vicom titles and exporting a text or Word document.
 */
using System.Windows.Input;

namespace Supertitle
{
    public static class MainCommand
    {
        public static readonly RoutedUICommand OpenVicom = new RoutedUICommand("Open Vicom Titles...", "OpenVicom", typeof(MainWindow));
        public static readonly RoutedUICommand ExportText = new RoutedUICommand("Export Text Document...", "ExportText", typeof(MainWindow));
        public static readonly RoutedUICommand ExportWord = new RoutedUICommand("Export Word Document...", "ExportWord", typeof(MainWindow));
    }
}
