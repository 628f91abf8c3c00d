/*
 * Edits the cell grid of a display matrix. Each cell is a TextBlock whose text is the only record
 * of the element placed there, written with ToString and read back with DisplayElement.fromString.
 * Resizing, dropping and the remove button change the cells and report every placement and
 * removal, with its column and row, through the public actions; the owner sets these actions after
 * construction. Drags start on occupied cells and carry an ElementPlacement plus a "DragSource"
 * marker. The drop uses that marker to tell a move between matrix cells from a new element dragged
 * in from a DisplayWindow.
 */
using static Supertitle.DisplayWindow;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Supertitle
{
	public partial class MatrixControl : UserControl
	{
		public DisplayMatrix displayMatrix;
		/// <summary>
		/// Receives the actual column and row counts after every resize.
		/// </summary>
		public Action<int, int> changeDimensionAction;
		public Action<ElementPlacement> placeElementAction;
		/// <summary>
		/// Receives each element taken off a cell, whether it is cleared, replaced or cut away by
		/// shrinking the grid.
		/// </summary>
		public Action<ElementPlacement> removeElementAction;
		public Action removeAction;

		/// <summary>
		/// The actions are still null here, so the initial sizing notifies nobody. Columns added by
		/// setDimensionX get cells only for rows that already exist, while rows added by
		/// setDimensionY get a cell for every column, so after both calls each grid position holds
		/// one TextBlock.
		/// </summary>
		public MatrixControl(DisplayMatrix displayMatrix)
		{
			this.displayMatrix = displayMatrix;
			DataContext = displayMatrix;

			InitializeComponent();

			setDimensionX(displayMatrix.dimensionX);
			setDimensionY(displayMatrix.dimensionY);
		}

		private void xTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// A keystroke is blocked unless its text contains a digit; for example "a" is refused
			// and "5" goes through.
			Regex regex = new Regex("[0-9]+");
			e.Handled = !regex.IsMatch(e.Text);
		}

		private void yTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			Regex regex = new Regex("[0-9]+");
			e.Handled = !regex.IsMatch(e.Text);
		}

		private void xTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			int x = 1;
			// Text that does not parse, such as an empty box, or that reads 0 is replaced by "1",
			// so a width below one column is never set.
			if (!int.TryParse(xTextBox.Text, out x) || x == 0)
			{
				xTextBox.Text = "1";
				x = 1;
			}
			setDimensionX(x);
		}

		/// <summary>
		/// Resizes the columns. Shrinking removes cells to the right of the new width before their
		/// column definitions go; growing adds one empty cell per existing row in each new column.
		/// </summary>
		private void setDimensionX(int x)
		{
			if (x < 1)
			{
				x = 1;
			}

			int oldDimensionX = matrixGrid.ColumnDefinitions.Count;
			int oldDimensionY = matrixGrid.RowDefinitions.Count;

			if (x < oldDimensionX)
			{
				for (int i = 0; i < matrixGrid.Children.Count; i++)
				{
					TextBlock textBlock = (TextBlock)matrixGrid.Children[i];
					if (Grid.GetColumn(textBlock) >= x)
					{
						matrixGrid.Children.RemoveAt(i);
						// Stepping back keeps the loop from skipping the child that slides into
						// the removed index.
						i--;
						// Cells with an element are reported with their old column and row, so the
						// owner can drop those placements.
						if (textBlock.Text != "" && removeElementAction != null)
						{
							ElementPlacement placement = new ElementPlacement();
							placement.element = DisplayElement.fromString(textBlock.Text);
							placement.x = Grid.GetColumn(textBlock);
							placement.y = Grid.GetRow(textBlock);
							removeElementAction(placement);
						}
					}
				}

				// Each RemoveAt(x) shifts the later columns down; shrinking from 5 to 3 removes
				// index 3 twice.
				for (int i = x; i < oldDimensionX; i++)
				{
					matrixGrid.ColumnDefinitions.RemoveAt(x);
				}
			}
			else if (x > oldDimensionX)
			{
				for (int i = oldDimensionX; i < x; i++)
				{
					matrixGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(40) });
					for (int j = 0; j < oldDimensionY; j++)
					{
						TextBlock textBlock = new TextBlock();
						textBlock.TextAlignment = TextAlignment.Center;
						textBlock.Background = DisplayWindow.matrixElementBrush;
						Grid.SetRow(textBlock, j);
						Grid.SetColumn(textBlock, i);
						matrixGrid.Children.Add(textBlock);
					}
				}
			}
			// Shows the clamped value, so a request of 0 ends up displayed as 1.
			xTextBox.Text = x.ToString();

			if (changeDimensionAction != null)
			{
				// Reports the counts the grid actually has, not the requested value.
				changeDimensionAction(matrixGrid.ColumnDefinitions.Count, matrixGrid.RowDefinitions.Count);
			}
		}

		private void yTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			int y = 1;
			if (!int.TryParse(yTextBox.Text, out y) || y == 0)
			{
				yTextBox.Text = "1";
				y = 1;
			}
			setDimensionY(y);
		}

		/// <summary>
		/// Same as setDimensionX, but for rows: cells below the new height are cut off and
		/// reported, and each new row gets one cell per existing column.
		/// </summary>
		private void setDimensionY(int y)
		{
			if (y < 1)
			{
				y = 1;
			}

			int oldDimensionX = matrixGrid.ColumnDefinitions.Count;
			int oldDimensionY = matrixGrid.RowDefinitions.Count;

			if (y < oldDimensionY)
			{
				for (int i = 0; i < matrixGrid.Children.Count; i++)
				{
					TextBlock textBlock = (TextBlock)matrixGrid.Children[i];
					if (Grid.GetRow(textBlock) >= y)
					{
						matrixGrid.Children.RemoveAt(i);
						i--;
						if (textBlock.Text != "" && removeElementAction != null)
						{
							ElementPlacement placement = new ElementPlacement();
							placement.element = DisplayElement.fromString(textBlock.Text);
							placement.x = Grid.GetColumn(textBlock);
							placement.y = Grid.GetRow(textBlock);
							removeElementAction(placement);
						}
					}
				}

				for (int i = y; i < oldDimensionY; i++)
				{
					// As with columns, shrinking from 4 rows to 2 removes index 2 twice.
					matrixGrid.RowDefinitions.RemoveAt(y);
				}
			}
			else if (y > oldDimensionY)
			{
				for (int i = oldDimensionY; i < y; i++)
				{
					matrixGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(40) });
					for (int j = 0; j < oldDimensionX; j++)
					{
						TextBlock textBlock = new TextBlock();
						textBlock.TextAlignment = TextAlignment.Center;
						textBlock.Background = DisplayWindow.matrixElementBrush;
						Grid.SetRow(textBlock, i);
						Grid.SetColumn(textBlock, j);
						matrixGrid.Children.Add(textBlock);
					}
				}
			}
			yTextBox.Text = y.ToString();

			if (changeDimensionAction != null)
			{
				changeDimensionAction(matrixGrid.ColumnDefinitions.Count, matrixGrid.RowDefinitions.Count);
			}
		}

		/// <summary>
		/// Only drops that land on a cell are handled; the payload depends on where the drag began.
		/// </summary>
		private void matrixGrid_Drop(object sender, RoutedEventArgs e)
		{
			if(e.Source is TextBlock)
			{
				TextBlock target = (TextBlock)e.Source;
				DragEventArgs dragEventArgs = (DragEventArgs)e;

				var dragSource = dragEventArgs.Data.GetData("DragSource");

				if (dragSource is MatrixControl)
				{
					// A move between cells: the element leaves its old cell first, which may
					// belong to another matrix. Dragging a cell onto itself therefore clears it
					// and then puts the same element back.
					ElementPlacement elementPlacement = (ElementPlacement)dragEventArgs.Data.GetData(typeof(ElementPlacement));

					((MatrixControl)dragSource).removeElement(elementPlacement);

					// An element already in the target cell is removed and reported before the
					// moved one takes its place.
					if(target.Text != "")
					{
						ElementPlacement targetElementPlacement = new ElementPlacement();
						targetElementPlacement.element = DisplayElement.fromString(target.Text);
						targetElementPlacement.x = Grid.GetColumn(target);
						targetElementPlacement.y = Grid.GetRow(target);
						removeElement(targetElementPlacement);
					}

					ElementPlacement placement = new ElementPlacement();
					placement.element = elementPlacement.element;
					placement.x = Grid.GetColumn(target);
					placement.y = Grid.GetRow(target);
					placeElement(placement);
				}
				else if (dragSource is DisplayWindow)
				{
					// A new element dragged in from a DisplayWindow is written straight into the
					// cell rather than through placeElement.
					DisplayElement element = (DisplayElement)dragEventArgs.Data.GetData(typeof(DisplayElement));

					// remove old element
					if (target.Text != "" && removeElementAction != null)
					{
						target.MouseLeftButtonDown -= placement_MouseLeftButtonDown;
						ElementPlacement oldPlacement = new ElementPlacement();
						oldPlacement.element = DisplayElement.fromString(target.Text);
						oldPlacement.x = Grid.GetColumn(target);
						oldPlacement.y = Grid.GetRow(target);
						if (removeElementAction != null)
						{
							removeElementAction(oldPlacement);
						}
					}

					target.Text = element.ToString();
					// Attaching the handler makes the cell draggable from now on.
					target.MouseLeftButtonDown += placement_MouseLeftButtonDown;
					ElementPlacement placement = new ElementPlacement();
					placement.element = element;
					placement.x = Grid.GetColumn(target);
					placement.y = Grid.GetRow(target);
					if (placeElementAction != null)
					{
						placeElementAction(placement);
					}
				}
			}
		}

		private void placement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			TextBlock textBlock = (TextBlock)sender;

			// The drag carries the cell's element and position, plus a reference to this matrix,
			// so the drop can remove the element from here.
			DataObject data = new DataObject(new ElementPlacement()
			{
				element = DisplayElement.fromString(textBlock.Text),
				x = Grid.GetColumn(textBlock),
				y = Grid.GetRow(textBlock)
			});
			data.SetData("DragSource", this);

			DragDrop.DoDragDrop(matrixGrid, data, DragDropEffects.Move);
		}

		/// <summary>
		/// Finds the cell at the given column and row, reports any element it replaces, and shows
		/// and reports the new one. A position outside the grid changes nothing.
		/// </summary>
		public void placeElement(ElementPlacement placement)
		{
			for (int i = 0; i < matrixGrid.Children.Count; i++)
			{
				TextBlock textBlock = (TextBlock)matrixGrid.Children[i];
				if (Grid.GetColumn(textBlock) == placement.x && Grid.GetRow(textBlock) == placement.y)
				{
					// remove old element
					if (textBlock.Text != "" && removeElementAction != null)
					{
						textBlock.MouseLeftButtonDown -= placement_MouseLeftButtonDown;
						ElementPlacement oldPlacement = new ElementPlacement();
						oldPlacement.element = DisplayElement.fromString(textBlock.Text);
						oldPlacement.x = Grid.GetColumn(textBlock);
						oldPlacement.y = Grid.GetRow(textBlock);
						if (removeElementAction != null)
						{
							removeElementAction(oldPlacement);
						}
					}

					textBlock.Text = placement.element.ToString();
					textBlock.MouseLeftButtonDown += placement_MouseLeftButtonDown;
					if (placeElementAction != null)
					{
						placeElementAction(placement);
					}
					return;
				}
			}
		}

		/// <summary>
		/// Clears the cell at the given position and makes it no longer draggable, then reports the
		/// placement exactly as it was passed in.
		/// </summary>
		public void removeElement(ElementPlacement placement)
		{
			for (int i = 0; i < matrixGrid.Children.Count; i++)
			{
				TextBlock textBlock = (TextBlock)matrixGrid.Children[i];
				if (Grid.GetColumn(textBlock) == placement.x && Grid.GetRow(textBlock) == placement.y)
				{
					textBlock.Text = "";
					textBlock.MouseLeftButtonDown -= placement_MouseLeftButtonDown;
					if (removeElementAction != null)
					{
						removeElementAction(placement);
					}
					return;
				}
			}
		}

		/// <summary>
		/// Reports every occupied cell as removed, then calls removeAction so the owner can take
		/// away the whole matrix.
		/// </summary>
		private void removeButton_Click(object sender, RoutedEventArgs e)
		{
			for (int i = 0; i < matrixGrid.Children.Count; i++)
			{
				TextBlock textBlock = (TextBlock)matrixGrid.Children[i];

				// remove old element
				if (textBlock.Text != "" && removeElementAction != null)
				{
					textBlock.MouseLeftButtonDown -= placement_MouseLeftButtonDown;
					ElementPlacement placement = new ElementPlacement();
					placement.element = DisplayElement.fromString(textBlock.Text);
					placement.x = Grid.GetColumn(textBlock);
					placement.y = Grid.GetRow(textBlock);
					if (removeElementAction != null)
					{
						removeElementAction(placement);
					}
				}
			}

			if (removeAction != null)
			{
				removeAction();
			}
		}
	}
}
