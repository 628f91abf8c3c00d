/*
 * About window that shows two fixed text blocks, imp1 and imp2, and is its own data context, so
 * bindings in its markup read these properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace Supertitle {
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window {
        /// <summary>
        /// Exposed as read-only properties rather than fields because WPF bindings only resolve
        /// properties; line breaks are embedded in the strings.
        /// </summary>
        public string imp1 { get; } = "Example Stage GmbH\nMusterstraße 1\nDE-00000 Musterstadt\nTelefon: +49 (0)000 / 000-0\nTelefax: +49 (0)000 / 000-100\ninfo@stage.example";
        public string imp2 { get; } = "Handelsregister: AG Musterstadt\nHRB-Nr.: 0000\nGeschäftsführer:\nMax Mustermann\nErika Musterfrau\nUSt.-Id.-Nr: DE 000000000";
        public AboutWindow() {
            InitializeComponent();
            DataContext = this;
        }

    }
}
