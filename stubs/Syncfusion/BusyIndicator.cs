// Stand-in for Syncfusion's BusyIndicator (Syncfusion is not served here: paid licence).
// While IsBusy, it shows LoadingDescription and ProgressValue over its content and disables it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Syncfusion.Windows.Shared
{
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator),
            new PropertyMetadata(false, (d, e) => ((BusyIndicator)d).IsEnabled = !(bool)e.NewValue));
        public static readonly DependencyProperty LoadingDescriptionProperty = DependencyProperty.Register("LoadingDescription", typeof(string), typeof(BusyIndicator));
        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register("ProgressValue", typeof(double), typeof(BusyIndicator));

        /// <summary>
        /// The look is a fixed template built in code, a dimmed overlay with the description and a
        /// progress bar; Syncfusion's BusyIndicator instead shows a busy animation chosen through
        /// its AnimationType, which this stub does not have.
        /// </summary>
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public string LoadingDescription
        {
            get { return (string)GetValue(LoadingDescriptionProperty); }
            set { SetValue(LoadingDescriptionProperty, value); }
        }

        /// <summary>
        /// Percent, 0 to 100.
        /// </summary>
        public double ProgressValue
        {
            get { return (double)GetValue(ProgressValueProperty); }
            set { SetValue(ProgressValueProperty, value); }
        }

        public BusyIndicator()
        {
            FrameworkElementFactory overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)));
            overlay.SetBinding(VisibilityProperty, templateBinding("IsBusy", new BooleanToVisibilityConverter()));

            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            panel.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            overlay.AppendChild(panel);

            FrameworkElementFactory description = new FrameworkElementFactory(typeof(TextBlock));
            description.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            description.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            description.SetBinding(TextBlock.TextProperty, templateBinding("LoadingDescription", null));
            panel.AppendChild(description);

            FrameworkElementFactory progress = new FrameworkElementFactory(typeof(ProgressBar));
            progress.SetValue(WidthProperty, 200.0);
            progress.SetValue(HeightProperty, 16.0);
            progress.SetValue(MarginProperty, new Thickness(0, 8, 0, 0));
            progress.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, templateBinding("ProgressValue", null));
            panel.AppendChild(progress);

            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            grid.AppendChild(overlay);

            Template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = grid };
        }

        private static Binding templateBinding(string path, IValueConverter converter)
        {
            return new Binding(path) { RelativeSource = RelativeSource.TemplatedParent, Converter = converter };
        }
    }
}
