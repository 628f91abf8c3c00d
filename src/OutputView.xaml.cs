/*
 * Shows one tile of the output. A visual brush of the output window's content is cut to the cell
 * at the given placement within the display matrix and painted into this window. The window
 * follows the app's authentication state, shown while authenticated and hidden otherwise. By
 * default it refuses to close and minimizes instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Supertitle
{
    public partial class OutputView : Window
    {
        private DisplayWindow.DisplayMatrix displayMatrix;
        private DisplayWindow.ElementPlacement placement;
        private OutputWindow output;
        public bool preventClosing = true;
        private bool visible = true;

        public OutputView(DisplayWindow.DisplayMatrix displayMatrix, DisplayWindow.ElementPlacement placement, OutputWindow output)
        {
            InitializeComponent();

            this.displayMatrix = displayMatrix;
            this.placement = placement;
            this.output = output;

            int elementWidth = DisplayWindow.elementDimension, elementHeight = DisplayWindow.elementDimension;
            int frameWidth = elementWidth * displayMatrix.dimensionX, frameHeight = elementHeight * displayMatrix.dimensionY;

            VisualBrush brush = new VisualBrush(output.content);
            // The Viewbox is in units relative to the whole frame: the cell's offset and size
            // divided by the frame size. With a 3×2 matrix and placement (2, 1), it is x 2/3, y
            // 1/2, width 1/3, height 1/2.
            brush.Viewbox = new Rect((placement.x * elementWidth) / (double)frameWidth, (placement.y * elementHeight) / (double)frameHeight, elementWidth / (double)frameWidth, elementHeight / (double)frameHeight);
            brush.Stretch = Stretch.None;

            content.Fill = brush;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The state is applied once on load and then again on each authenticationChanged.
            handleAuthentication();
            App ownApp = (App)Application.Current;
            ownApp.authenticationChanged += handleAuthentication;
        }

        private void handleAuthentication()
        {
            App ownApp = (App)Application.Current;
            // visible starts true, so starting unauthenticated hides the window; the main window
            // is refocused after each show or hide.
            if (ownApp.authenticated && !visible)
            {
                Show();
                visible = true;
                if (MainWindow.instance != null)
                {
                    MainWindow.instance.Focus();
                }
            }
            else if (!ownApp.authenticated && visible)
            {
                Hide();
                visible = false;
                if (MainWindow.instance != null)
                {
                    MainWindow.instance.Focus();
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing goes through only once preventClosing is cleared, and only then is the
            // authentication handler removed.
            if (preventClosing)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
            }
            else
            {
                App ownApp = (App)Application.Current;
                ownApp.authenticationChanged -= handleAuthentication;
            }
        }
    }
}
