/*
 * Edits one image entry in the cue list. The view binds straight to the entry. The source button
 * sets the entry's path from a file dialog, and the blank button empties it.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace Supertitle
{
	/// <summary>
	/// Interaction logic for CueEntryControlImage.xaml
	/// </summary>
	public partial class CueEntryControlImage : CueEntryControl
	{
		public CueEntryControlImage(CueEntryImage cueEntry) : base()
		{
			InitializeComponent();

			this.cueEntry = cueEntry;
			this.DataContext = cueEntry;
		}

		private void sourceButton_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			// The folder is kept on SettingsWindow, so each open dialog starts in the folder where
			// the last chosen file was.
			dialog.InitialDirectory = SettingsWindow.lastOpenFolder;
			dialog.Filter = "Image files (*.bmp, *.jpg, *.jpeg, *.png, *.gif, *.tif, *.tiff) | *.bmp; *.jpg; *.jpeg; *.png; *.gif; *.tif; *.tiff";

			if (dialog.ShowDialog() == true)
			{
				SettingsWindow.lastOpenFolder = Path.GetDirectoryName(dialog.FileName);
				((CueEntryImage)cueEntry).source = dialog.FileName;
			}
		}

		/// <summary>
		/// An empty source is how CueEntryImage marks that it has no image.
		/// </summary>
		private void blankButton_Click(object sender, RoutedEventArgs e)
		{
			((CueEntryImage)cueEntry).source = "";
		}
	}
}
