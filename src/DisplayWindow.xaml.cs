/*
 * Lets the user pick a screen and an element size, divides that screen's working area into a grid
 * of square elements, and assigns those elements to matrices by drag and drop. The static fields
 * hold the accepted settings between openings of the dialog, and the constructor rebuilds the
 * matrices from them. Each MatrixControl gets callbacks that keep the matrixPlacements entry at
 * the same index in step with it and update the grid of free elements. OK copies the working state
 * into the statics and writes it to a binary file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Supertitle.MatrixControl;

namespace Supertitle
{
    /// <summary>
    /// Interaction logic for DisplayWindow.xaml
    /// </summary>
    public partial class DisplayWindow : Window
    {
        public static int elementDimension = 128;
        /// <summary>
        /// Screen index, where -1 means no screen; the combo box index is always this value plus
        /// one.
        /// </summary>
        public static int display = -1;
        /// <summary>
        /// Accepted matrices. OK replaces this with the matrixPlacements list itself, and the
        /// constructor copies its settings into new objects.
        /// </summary>
        public static List<DisplayMatrix> displayMatrices = new List<DisplayMatrix> ();
        public static SolidColorBrush matrixElementBrush = new SolidColorBrush (System.Windows.Media.Color.FromArgb (255, 96, 96, 96));

        /// <summary>
        /// Parallel to matrixPlacements by index; the callbacks find their DisplayMatrix through
        /// matrices.IndexOf, so both lists must be added to and removed from together.
        /// </summary>
        public ObservableCollection<MatrixControl> matrices { get; set; } = new ObservableCollection<MatrixControl> ();
        /// <summary>
        /// Screen elements not yet assigned to any matrix.
        /// </summary>
        public List<DisplayElement> elements { get; set; } = new List<DisplayElement> ();
        public List<DisplayMatrix> matrixPlacements = new List<DisplayMatrix> ();

        /// <summary>
        /// Maps the cell (x, y) inside a matrix to a screen element. Equals compares only the
        /// matrix cell, so List.Remove matches a placement by its cell alone. CompareTo orders by
        /// row, then column.
        /// </summary>
        public struct ElementPlacement : IComparable<ElementPlacement>, IEquatable<ElementPlacement> {
            public int x;
            public int y;
            public DisplayElement element;
            
            public override string ToString () {
                return "(" + x.ToString () + " " + y.ToString () + ") => (" + element.x.ToString () + " " + element.y.ToString () + ")";
            }

            public int CompareTo (ElementPlacement other) {
                if (y < other.y) return -1;
                if (y > other.y) return 1;
                if (x < other.x) return -1;
                if (x > other.x) return 1;
                return 0;
            }

            public bool Equals (ElementPlacement other) {
                return other.x == x && other.y == y;
            }
        }

        /// <summary>
        /// One cell of the screen grid. ToString produces the "(x y)" text shown in the grid, and
        /// fromString parses it back when a drag starts.
        /// </summary>
        public struct DisplayElement : IComparable<DisplayElement> {
            public int x;
            public int y;

            public override string ToString () {
                return "(" + x.ToString () + " " + y.ToString () + ")";
            }

            /// <summary>
            /// Drops the first and last characters and splits on a space, so "(3 1)" gives x=3,
            /// y=1. A wrong part count, non-numeric parts or negative values throw
            /// ArgumentException.
            /// </summary>
            public static DisplayElement fromString (string s) {
                string[] split = s.Substring (1, s.Length - 2).Split (' ');
                int x = 0;
                int y = 0;
                if (split.Length == 2 && int.TryParse (split[0], out x) && int.TryParse (split[1], out y) && x >= 0 && y >= 0) {
                    return new DisplayElement () { x = x, y = y };
                } else throw new ArgumentException ();
            }

            public int CompareTo (DisplayElement other) {
                if (y < other.y) return -1;
                if (y > other.y) return 1;
                if (x < other.x) return -1;
                if (x > other.x) return 1;
                return 0;
            }
        }

        /// <summary>
        /// Matrix size in elements, language layout and flags, and the elements placed in it.
        /// </summary>
        public class DisplayMatrix {
            public int dimensionX = 1;
            public int dimensionY = 1;
            public System.Windows.Controls.Orientation languageAlignment { get; set; } = System.Windows.Controls.Orientation.Vertical;
            public bool language1 { get; set; } = true;
            public bool language2 { get; set; } = true;
            public List<ElementPlacement> placements = new List<ElementPlacement> ();
        }

        public DisplayWindow () {
            InitializeComponent ();

            elementDimensionUpDown.Value = elementDimension;
            foreach (var screen in System.Windows.Forms.Screen.AllScreens) {
                displayComboBox.Items.Add (screen.DeviceName);
            }
            displayComboBox.SelectedIndex = display + 1;

            // Each stored matrix is copied into a new DisplayMatrix, so edits leave
            // displayMatrices untouched until OK. Placements are replayed through the control
            // rather than copied.
            for (int i = 0; i < displayMatrices.Count; i++) {
                DisplayMatrix matrix = new DisplayMatrix ();
                matrix.dimensionX = displayMatrices[i].dimensionX;
                matrix.dimensionY = displayMatrices[i].dimensionY;
                matrix.languageAlignment = displayMatrices[i].languageAlignment;
                matrix.language1 = displayMatrices[i].language1;
                matrix.language2 = displayMatrices[i].language2;
                MatrixControl createdControl = addMatrixControl (matrix);
                foreach (ElementPlacement placement in displayMatrices[i].placements) {
                    createdControl.placeElement (placement);
                }
            }
        }
        
        /// <summary>
        /// A null value is replaced with 32 and the handler returns. Any real change discards all
        /// matrices and placements, because element coordinates depend on the element size.
        /// </summary>
        private void elementDimensionUpDown_ValueChanged (System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e) {
            if (elementDimensionUpDown.Value == null) {
                elementDimensionUpDown.Value = 32;
                return;
            }

            matrixPlacements?.Clear ();
            matrices?.Clear ();
            elements?.Clear ();

            // Guards against the grid not existing yet, as in the null-conditional clears above.
            if (elementsGrid != null) {
                elementsGrid.Children.Clear ();
                elementsGrid.RowDefinitions.Clear ();
                elementsGrid.ColumnDefinitions.Clear ();

                int screen = displayComboBox.SelectedIndex - 1;
                if (screen > -1) {
                    // An index beyond the current screen count, such as a saved screen that no
                    // longer exists, falls back to the last screen.
                    int clampedScreen = screen < System.Windows.Forms.Screen.AllScreens.Length ? screen : System.Windows.Forms.Screen.AllScreens.Length - 1;
                    fillElementList (System.Windows.Forms.Screen.AllScreens[clampedScreen].WorkingArea);
                }
            }
        }

        /// <summary>
        /// Builds one grid cell per element that fits entirely in the working area. For example,
        /// 1920x1040 with dim 128 gives 15 columns and 8 rows (1040/128 truncates to 8). Cells are
        /// always drawn 40 pixels square, whatever dim is. If no column or no row fits, the grid
        /// stays empty.
        /// </summary>
        private void fillElementList (System.Drawing.Rectangle workingArea) {
            int dim = (int)elementDimensionUpDown.Value;
            int numberX = workingArea.Width / dim;
            int numberY = workingArea.Height / dim;
            if (numberX == 0 || numberY == 0) return;

            elementsGrid.ColumnDefinitions.Clear ();
            for (int i = 0; i < numberX; i++) elementsGrid.ColumnDefinitions.Add (new System.Windows.Controls.ColumnDefinition () { Width = new System.Windows.GridLength (40) });
            elementsGrid.RowDefinitions.Clear ();
            for (int i = 0; i < numberY; i++) elementsGrid.RowDefinitions.Add (new System.Windows.Controls.RowDefinition () { Height = new System.Windows.GridLength (40) });

            // Row-major order, so elements is filled sorted the same way as
            // DisplayElement.CompareTo.
            for (int j = 0; j < numberY; j++) {
                for (int i = 0; i < numberX; i++) {
                    DisplayElement element = new DisplayElement () { x = i, y = j };
                    elements.Add (element);
                    var block = new TextBlock ();
                    block.Text = element.ToString ();
                    block.TextAlignment = System.Windows.TextAlignment.Center;
                    block.Background = matrixElementBrush;
                    // Clicking a free cell starts a drag. Placed cells have this handler removed.
                    block.MouseLeftButtonDown += element_MouseLeftButtonDown;
                    System.Windows.Controls.Grid.SetColumn (block, i);
                    System.Windows.Controls.Grid.SetRow (block, j);
                    elementsGrid.Children.Add (block);
                    
                }
            }
        }

        /// <summary>
        /// Changing screens discards all matrices and elements. Creating matrices is enabled only
        /// while a real screen is selected.
        /// </summary>
        private void displayComboBox_SelectionChanged (object sender, SelectionChangedEventArgs e) {
            matrixPlacements.Clear ();
            matrices.Clear ();
            elements.Clear ();

            elementsGrid.Children.Clear ();
            elementsGrid.RowDefinitions.Clear ();
            elementsGrid.ColumnDefinitions.Clear ();

            int screen = displayComboBox.SelectedIndex - 1;
            if (screen > -1) {
                int clampedScreen = screen < System.Windows.Forms.Screen.AllScreens.Length ? screen : System.Windows.Forms.Screen.AllScreens.Length - 1;
                fillElementList (System.Windows.Forms.Screen.AllScreens[clampedScreen].WorkingArea);
                createMatrixButton.IsEnabled = true;
            } else createMatrixButton.IsEnabled = false;
        }

        private void element_MouseLeftButtonDown (object sender, MouseButtonEventArgs e) {
            // The dragged element is recovered from the cell text. The "DragSource" entry lets
            // drop targets tell which control the drag came from.
            System.Windows.DataObject drag = new System.Windows.DataObject (DisplayElement.fromString (((TextBlock)sender).Text));
            drag.SetData ("DragSource", this);
            System.Windows.DragDrop.DoDragDrop (elementsGrid, drag, System.Windows.DragDropEffects.Move);
        }

        /// <summary>
        /// Dropping back onto a grid cell returns an element only when the drag came from a
        /// MatrixControl. Drags started from this window are ignored.
        /// </summary>
        private void elementsGrid_Drop (object sender, System.Windows.RoutedEventArgs e) {
            if (!(e.Source is TextBlock)) return;
            TextBlock block = (TextBlock) e.Source;
            System.Windows.DragEventArgs args = (System.Windows.DragEventArgs)e;
            object dragSource = args.Data.GetData ("DragSource");
            if (dragSource is MatrixControl) {
                ElementPlacement placement = (ElementPlacement) args.Data.GetData (typeof (ElementPlacement));
                ((MatrixControl)dragSource).removeElement (placement);
            }
        }

        /// <summary>
        /// displayMatrices becomes the same list instance as matrixPlacements. Setting DialogResult
        /// closes the modal window, and then the settings are written to display.std in the working
        /// directory, replacing any existing file.
        /// </summary>
        private void okButton_Click (object sender, System.Windows.RoutedEventArgs e) {
            elementDimension = (int)elementDimensionUpDown.Value;
            display = displayComboBox.SelectedIndex - 1;
            displayMatrices = matrixPlacements;
            DialogResult = true;
            saveDisplaySettings (System.IO.File.Open ("display.std", System.IO.FileMode.Create, System.IO.FileAccess.Write));
        }

        /// <summary>
        /// Layout: three Int32 values (size, screen, matrix count). Then, per matrix: two Int32
        /// dimensions, the orientation as one byte, two one-byte bools, and an Int32 placement
        /// count, followed by four Int32 values per placement. Disposing the writer also closes the
        /// stream.
        /// </summary>
        public void saveDisplaySettings (System.IO.Stream stream) {
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter (stream)) {
                writer.Write (elementDimension);
                writer.Write (display);
                writer.Write (displayMatrices.Count);
                foreach (DisplayMatrix matrix in displayMatrices) {
                    writer.Write (matrix.dimensionX);
                    writer.Write (matrix.dimensionY);
                    writer.Write ((byte)matrix.languageAlignment);
                    writer.Write (matrix.language1);
                    writer.Write (matrix.language2);
                    writer.Write (matrix.placements.Count);
                    foreach (ElementPlacement placement in matrix.placements) {
                        writer.Write (placement.x);
                        writer.Write (placement.y);
                        writer.Write (placement.element.x);
                        writer.Write (placement.element.y);
                    }
                }
            }
        }

        private void cancelButton_Click (object sender, System.Windows.RoutedEventArgs e) {
            DialogResult = false;
        }

        /// <summary>
        /// Adds to matrixPlacements and matrices in the same order, keeping their indexes aligned
        /// for the callbacks below.
        /// </summary>
        private MatrixControl addMatrixControl(DisplayMatrix displayMatrix) {
            matrixPlacements.Add (displayMatrix);
            MatrixControl matrixControl = new MatrixControl (displayMatrix);
            matrices.Add (matrixControl);

            // Size changes go straight to the closed-over DisplayMatrix.
            matrixControl.changeDimensionAction = new System.Action<int, int> ((int x, int y) => {
                displayMatrix.dimensionX = x;
                displayMatrix.dimensionY = y;
            });
            // Records the placement, removes the element from the free list, and blanks its grid
            // cell and unhooks its drag handler so that element cannot be placed twice.
            matrixControl.placeElementAction = new System.Action<ElementPlacement> ((placement) => {
                matrixPlacements[matrices.IndexOf (matrixControl)].placements.Add (placement);
                elements.Remove (placement.element);

                // remove element from list
                foreach (UIElement element in elementsGrid.Children) {
                    if (System.Windows.Controls.Grid.GetColumn (element) == placement.element.x && System.Windows.Controls.Grid.GetRow (element) == placement.element.y) {
                        ((TextBlock)element).Text = "";
                        element.MouseLeftButtonDown -= element_MouseLeftButtonDown;
                    }
                }
            });
            // Reverses a placement: the element returns to the free list, and its grid cell gets
            // its text and drag handler back.
            matrixControl.removeElementAction = new System.Action<ElementPlacement> ((placement) => {
                matrixPlacements[matrices.IndexOf (matrixControl)].placements.Remove (placement);
                elements.Add (placement.element);

                // add element to list
                foreach (UIElement element in elementsGrid.Children) {
                    if (System.Windows.Controls.Grid.GetColumn (element) == placement.element.x && System.Windows.Controls.Grid.GetRow (element) == placement.element.y) {
                        ((TextBlock)element).Text = placement.element.ToString ();
                        element.MouseLeftButtonDown += element_MouseLeftButtonDown;
                    }
                }
            });
            // RemoveAt must run before matrices.Remove, because the index is looked up in
            // matrices.
            matrixControl.removeAction = new System.Action (() => {
                matrixPlacements.RemoveAt (matrices.IndexOf (matrixControl));
                matrices.Remove (matrixControl);
            });

            return matrixControl;
        }

        private void createMatrix_Click (object sender, System.Windows.RoutedEventArgs e) {
            // A new matrix starts at 1x1, vertical, with both languages on.
            addMatrixControl (new DisplayMatrix ());
        }
    }
}
