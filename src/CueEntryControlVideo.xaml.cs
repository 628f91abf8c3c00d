/*
 * Edits a video cue: the user picks a video file or clears it, and the control shows a still taken
 * about one second into the video. A new source reaches the control through the entry's
 * PropertyChanged event, which is subscribed only between Loaded and Unloaded. The still is
 * rendered on a thread-pool thread and handed back to the UI thread through the Dispatcher. The
 * folder last opened is kept in SettingsWindow.lastOpenFolder, so the next file dialog starts
 * there.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Supertitle
{
	/// <summary>
	/// Interaktionslogik für CueEntryControlVideo.xaml
	/// </summary>
	public partial class CueEntryControlVideo : CueEntryControl
	{
		/// <summary>
		/// The entry is both the cueEntry that the handlers cast back to CueEntryVideo and the data
		/// context that the XAML bindings read.
		/// </summary>
		public CueEntryControlVideo(CueEntryVideo cueEntry) : base()
		{
			InitializeComponent();

			this.cueEntry = cueEntry;
			this.DataContext = cueEntry;
		}

		private void sourceButton_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.InitialDirectory = SettingsWindow.lastOpenFolder;
			dialog.Filter = "Video files (*.asf, *.wmv, *.avi, *.mpg, *.mpeg, *.mov, *.mp4, *.3gp) | *.asf; *.wmv; *.avi; *.mpg; *.mpeg; *.mov; *.mp4; *.3gp";

			if (dialog.ShowDialog() == true)
			{
				// The new source reaches the thumbnail through sourceChanged once the entry
				// reports its "source" property as changed.
				SettingsWindow.lastOpenFolder = Path.GetDirectoryName(dialog.FileName);
				((CueEntryVideo)cueEntry).source = dialog.FileName;
			}
		}

		/// <summary>
		/// An empty source takes the branch in sourceChanged that clears the thumbnail without
		/// starting a render.
		/// </summary>
		private void blankButton_Click(object sender, RoutedEventArgs e)
		{
			((CueEntryVideo)cueEntry).source = "";
		}

		/// <summary>
		/// Other property changes are ignored, so only a new file path starts a thumbnail render.
		/// </summary>
		private void sourceChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "source")
			{
				string source = ((CueEntryVideo)cueEntry).source;
				if (string.IsNullOrEmpty(source))
				{
					videoImage.Source = null;
				}
				else
				{
					// The wait for the video can last up to ten and a half seconds, so it runs off
					// the UI thread and the editor stays responsive.
					ThreadPool.QueueUserWorkItem((d) =>
					{
						MediaPlayer mediaPlayer = new MediaPlayer();
						BitmapFrame frame = null;
						try
						{
							mediaPlayer.Volume = 0;
							// Scrubbing lets the paused player show the frame at the position it
							// is moved to, here one second in.
							mediaPlayer.ScrubbingEnabled = true;
							mediaPlayer.Open(new Uri(source));
							mediaPlayer.Pause();

							mediaPlayer.Position = TimeSpan.FromSeconds(1);

							// A file that does not open never reports a width, so the wait ends after ten
							// seconds and the entry gets no thumbnail.
							int width = mediaPlayer.NaturalVideoWidth;
							for (int waited = 0; width == 0 && waited < 1000; waited++)
							{
								Thread.Sleep(10);
								width = mediaPlayer.NaturalVideoWidth;
							}

							if (width > 0)
							{
								int height = mediaPlayer.NaturalVideoHeight;

								Thread.Sleep(500);

								// At 96 DPI the bitmap is exactly the video's natural width by
								// height in pixels.
								RenderTargetBitmap rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
								DrawingVisual dv = new DrawingVisual();

								using (DrawingContext ctx = dv.RenderOpen())
								{
									ctx.DrawVideo(mediaPlayer, new Rect(0, 0, width, height));
								}

								rtb.Render(dv);

								// A frozen frame can be handed from this worker thread to the UI
								// thread.
								frame = BitmapFrame.Create(rtb).GetCurrentValueAsFrozen() as BitmapFrame;
							}
						}
						catch (Exception)
						{
							// A video that cannot be rendered gets no thumbnail either.
						}
						finally
						{
							// The player is closed whether or not a frame was captured; on failure
							// frame stays null and the image is cleared.
							mediaPlayer.Close();
						}

						// A thumbnail that arrives after the source has changed again is dropped.
						this.Dispatcher.Invoke(() =>
						{
							if (((CueEntryVideo)cueEntry).source == source)
							{
								videoImage.Source = frame;
							}
						});
					});
				}
			}
		}

		private void CueEntryControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The handler is attached only while the control is loaded, so an entry does not keep
			// a removed control reachable through its event.
			cueEntry.PropertyChanged += this.sourceChanged;
		}

		private void CueEntryControl_Unloaded(object sender, RoutedEventArgs e)
		{
			cueEntry.PropertyChanged -= this.sourceChanged;
		}
	}
}
