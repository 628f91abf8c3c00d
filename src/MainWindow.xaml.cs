/*
 * Runs the main surtitle window. It keeps a Cue of text, video and image entries side by side with
 * an ObservableCollection of matching CueEntryControl objects, and every add, insert, remove or
 * move changes both at the same index, so a list box position always names the same cue entry.
 * Selecting an entry pushes it to each OutputWindow in outputs; setupOutputs rebuilds those
 * windows, plus one borderless OutputView per placement, from DisplayWindow.displayMatrices.
 * Art-Net DMX packets received on artnetSocket set brightness and text color and step through
 * entries, with every UI change passed to the dispatcher. Track files are binary streams that
 * save(Stream) writes and open reads back in the same order, with version flags gating newer
 * fields; settings files, Vicom text imports and text or Word exports convert through an offscreen
 * SfRichTextBoxAdvExtension.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;

using System.IO;
using System.Text;


using System.Net;

using System.Collections.ObjectModel;

using Syncfusion.Windows.Controls.RichTextBoxAdv;

using Acn.ArtNet;
using Acn.ArtNet.Sockets;
using Acn.Sockets;

using System.Timers;
using System.Runtime;

using System.Drawing.Imaging;
using FindReplace;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using Word = DocumentFormat.OpenXml.Wordprocessing;

namespace Supertitle
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
	{
        /// <summary>
        /// Single instance of main window.
        /// Only works beginning when the content was loaded completely.
        /// </summary>
        public static MainWindow instance = null;

		/// <summary>
		/// Created once in Window_Loaded and then only shown or hidden. It is visible only while
		/// controls are shown and not docked; otherwise controlGrid is used or both stay hidden.
		/// Window_Closing sets its exit flag, closes it and drops the reference.
		/// </summary>
		private ControlWindow controlWindow = null;
		/// <summary>
		/// Found once in Window_Loaded by searching the list box's visual tree. scrollToTop depends
		/// on it, so nothing may scroll the list before the window has loaded.
		/// </summary>
		private ScrollViewer scrollViewer = null;

		/// <summary>
		/// Path of the track that was opened or last saved. Null means the track has never been
		/// saved, which makes save() fall back to saveAs() and handleAuthentication show the
		/// new-track title instead of a path.
		/// </summary>
		private string openFilePath = null;

        /// <summary>
        /// Backing field of editing. Write through the property instead, so RaisePropertyChanged
        /// refreshes the buttons and the read-only state of the rich text boxes.
        /// </summary>
        private bool _editing = false;

        /// <summary>
        /// The currently selected CueEntry.
        /// </summary>
        public CueEntry selectedCueEntry { get; set; } = null;
        /// <summary>
        /// The CueEntryControl which contains the selected CueEntry.
        /// </summary>
        public CueEntryControl selectedCueEntryControl { get; set; } = null;

        /// <summary>
        /// Flag defining if the cue entries can be edited.
        /// </summary>
        public bool editing
        {
            get
            {
                return _editing;
            }
            set
            {
                _editing = value;
                // Besides notifying bindings, raising editing re-evaluates the move, remove and
                // navigation buttons and switches every loaded text control between read-only and
                // editable.
                RaisePropertyChanged("editing");
            }
        }

        /// <summary>
        /// The properties of the current display matrices.
        /// </summary>
        public DisplayProperties displayProperties
        {
            get
            {
                return _displayProperties;
            }
            set
            {
                _displayProperties = value;
                // The name raised here is the exact string that RaisePropertyChanged compares
                // against before re-running adjustDisplay on every text control, so the two
                // strings must stay identical.
                RaisePropertyChanged("DisplayProperties");
            }
        }

        /// <summary>
        /// Raised by RaisePropertyChanged for editing and DisplayProperties, before the window
        /// applies its own updates for those names.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies listeners first and then updates the window for the two names it recognises.
        /// Any other name only raises the event. The checks use exact, case-sensitive string
        /// comparison.
        /// </summary>
        protected void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }

            if (name == "editing")
            {
                // Navigation buttons depend only on position. Previous needs an entry above the
                // selection and next needs one below. With 3 items and index 2 selected, previous
                // is enabled, and next is disabled because 2 < 2 is false.
                previousButton.IsEnabled = cueEntryListBox.SelectedIndex > 0;
                // Moving requires both edit mode and a neighbour in that direction, so move up and
                // move down are never enabled outside edit mode.
                moveUpButton.IsEnabled = previousButton.IsEnabled && editing;
                nextButton.IsEnabled = cueEntryListBox.SelectedIndex < (cueEntryListBox.Items.Count - 1);
                moveDownButton.IsEnabled = nextButton.IsEnabled && editing;
                // Removal stays disabled while only one entry remains, so this button cannot empty
                // the list.
                removeButton.IsEnabled = editing && cueEntryListBox.Items.Count > 1;

                // Only text controls hold rich text boxes, and a box that is still null because
                // its control has not loaded is skipped. Controls created with a Loaded handler
                // set the flag themselves when they load.
                foreach (CueEntryControl cueEntryControl in cueEntryControls)
                {
                    if (cueEntryControl is CueEntryControlText)
                    {
                        CueEntryControlText cueEntryControlText = (CueEntryControlText)cueEntryControl;

                        if (cueEntryControlText.language1RichTextBox != null) cueEntryControlText.language1RichTextBox.IsReadOnly = !editing;
                        if (cueEntryControlText.language2RichTextBox != null) cueEntryControlText.language2RichTextBox.IsReadOnly = !editing;
                    }
                }
            }
            else if (name == "DisplayProperties")
            {
                // Each text control re-lays itself out for the current display properties, for
                // example after setupOutputs has derived a different matrix size or language
                // layout.
                foreach (CueEntryControl cueEntryControl in cueEntryControls)
                {
                    if (cueEntryControl is CueEntryControlText)
                    {
                        ((CueEntryControlText)cueEntryControl).adjustDisplay(_displayProperties);
                    }
                }
            }
        }

        /// <summary>
        /// The current Cue of this tittle.
        /// </summary>
        private Cue cue = new Cue();
        /// <summary>
        /// The controls, which are currently displayed.
        /// </summary>
        public ObservableCollection<CueEntryControl> cueEntryControls { get; set; } = new ObservableCollection<CueEntryControl>();

        /// <summary>
        /// List of currently opened output window sets.
        /// </summary>
        public List<MatrixWindow> outputs = new List<MatrixWindow>();

        /// <summary>
        /// Class containing the properties of the current Display Matrix/Matices.
        /// </summary>
        public class DisplayProperties
        {
            /// <summary>
            /// Set by setupOutputs when any matrix with placements shows the first language;
            /// language2 works the same way for the second language.
            /// </summary>
            public bool language1 { get; set; }
            public bool language2 { get; set; }
            /// <summary>
            /// True only when the matrix that supplied the dimensions shows both languages at once.
            /// </summary>
            public bool languagesCombined { get; set; }
            /// <summary>
            /// Matrix size in elements. setupOutputs copies it from a matrix seen while neither
            /// language flag is set yet. It stays 1 by 1 when no matrix has placements.
            /// </summary>
            public int dimensionX = 1;
            public int dimensionY = 1;
            /// <summary>
            /// Arrangement of the two languages within a matrix, copied from the same matrix as the
            /// dimensions.
            /// </summary>
            public System.Windows.Controls.Orientation languageAlignment { get; set; } = System.Windows.Controls.Orientation.Vertical;
        };
        /// <summary>
        /// Replaced as a whole through the displayProperties setter in setupOutputs. Code that
        /// creates text controls passes this field straight to adjustDisplay.
        /// </summary>
        private DisplayProperties _displayProperties = new DisplayProperties();

        /// <summary>
        /// Class defining a cluster of output windows.
        /// </summary>
        public class MatrixWindow : IEquatable<MatrixWindow>
        {
            /// <summary>
            /// The display matrix object the windows belong to.
            /// </summary>
            public DisplayWindow.DisplayMatrix displayMatrix;

            /// <summary>
            /// The output matrix window.
            /// </summary>
            public OutputWindow output;

            /// <summary>
            /// Two MatrixWindow objects are equal when their display matrices are equal, whatever
            /// windows they hold. The other argument is dereferenced without a check, so it must
            /// not be null.
            /// </summary>
            public bool Equals(MatrixWindow other)
            {
                return displayMatrix.Equals(other.displayMatrix);
            }
            
            /// <summary>
            /// The output element windows.
            /// </summary>
            public List<OutputView> views = new List<OutputView>();
        };

        /// <summary>
        /// Array containing selectable transition times.
        /// </summary>
        public double[] transitionTimes { get; } = { 0.0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1.0, 1.25, 1.5, 1.75, 2.0, 3.0, 4.0, 5.0 };

        /// <summary>
        /// Flag defining if the application is about to close or if just a new file should be opened.
        /// </summary>
        public bool exit = true;

        /// <summary>
        /// Computed once when the window is constructed, using the font, size, style, weight, color
        /// and alignment that SettingsWindow holds at that moment. Every new text entry starts from
        /// it, and so does the second language of each Vicom import.
        /// </summary>
        private string emptyXAML = getXamlForText("");

        /// <summary>
        /// Handed to every undoable command together with cue and cueEntryControls, and cleared in
        /// Window_Closing.
        /// </summary>
        public List<System.Windows.Controls.TextBox> searchableTexts { get; set; } = new List<System.Windows.Controls.TextBox>();

		/// <summary>
		/// Constructor.
		/// </summary>
		public MainWindow()
		{
            // Only the first live window initialises. A second construction while instance is set
            // returns before InitializeComponent and leaves an empty window. instance becomes null
            // again in Window_Closing.
            if (instance != null)
            {
                return;
            }

			InitializeComponent();

            // Starts as a new track, unauthenticated and with the trailing asterisk that
            // enterUnsavedState and enterSavedState add and remove.
            Title = "Supertitle " + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision + " " + FindResource("MainWindow_NotAuthenticated") + " | " + FindResource("MainWindow_NewTrack") + "*";
            instance = this;

            // Any exception escaping a dispatcher callback is reported by
            // dispatcherUnhandledException and marked handled, so the application keeps running.
            Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(dispatcherUnhandledException);

            // SettingsWindow raises titleUpdate to have the title rebuilt. Window_Closing
            // unsubscribes, so a closed window is not updated.
            SettingsWindow.titleUpdate += updateTitle;
		}

        /// <summary>
        /// Runs at load and on every App authentication change. It acts only once the App reports
        /// authenticated: it rewrites the title and hides the authenticate menu entry. Losing
        /// authentication leaves the title untouched.
        /// </summary>
        private void handleAuthentication()
        {
            if (((App)Application.Current).authenticated)
            {
                // The title names the open file, or the new-track text when openFilePath is null.
                // It carries no unsaved asterisk, even if there are unsaved edits.
                Title = "Supertitle " + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision + " " + FindResource("MainWindow_Authenticated") + " | " + (openFilePath == null ? (string)FindResource("MainWindow_NewTrack") : (string)FindResource("MainWindow_OpenTrack") + openFilePath);
                authenticateMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        private void command_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Thanks to SyncFusion for this method:
            // When using the RichTextBoxAdv.SaveAsync with any formats, the SfRichTextBoxAdv is not moving from CommandStates.Executing to CommandStates.Idle state in certain scenarios. So, RichTextBoxAdv commands are not executed due to incorrect state.
            // Workaround
            if (e.Command is System.Windows.Input.RoutedUICommand)
            {
                var cmd = e.Command as System.Windows.Input.RoutedUICommand;
                // Commands are matched by name only. Marking one handled in the preview phase
                // keeps it from executing at all, so none of the listed rich text commands ever
                // runs in this window.
                if (cmd.Name == "OpenDocumentCommand" || cmd.Name == "ShowOptionsPaneCommand" || cmd.Name == "ExportWord" ||
                    cmd.Name == "PrintDocumentCommand" || cmd.Name == "SaveDocumentCommand" || cmd.Name == "ShowFindAndReplaceDialogCommand" ||
                    cmd.Name == "ShowHyperlinkDialogCommand" || cmd.Name == "NewDocumentCommand" || cmd.Name == "IncreaseIndentCommand")
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Opened on all local addresses in Window_Loaded and closed in Window_Closing. Its
        /// NewPacket event feeds socket_NewPacket.
        /// </summary>
        private Acn.ArtNet.Sockets.ArtNetSocket artnetSocket = new ArtNetSocket(Acn.Rdm.UId.Empty);
        /// <summary>
        /// Raises artnetTimerElapsed every ten seconds once Window_Loaded has started it, until
        /// Window_Closing stops it.
        /// </summary>
        private System.Timers.Timer artnetTimer = new System.Timers.Timer();
        /// <summary>
        /// Raises autoTimerElapsed while autoToggleButton is checked. Its interval in milliseconds
        /// comes from autoUpDown in seconds.
        /// </summary>
        private System.Timers.Timer autoTimer = new System.Timers.Timer();

		/// <summary>
		/// Sends Art-Net poll packets on the timer's thread and touches only the socket, so it
		/// needs no dispatcher. The check skips polling before the socket is open or after it has
		/// been closed.
		/// </summary>
		private void artnetTimerElapsed(object sender, EventArgs eventArgs)
		{
			if (artnetSocket != null && artnetSocket.PortOpen)
			{
				try
				{
					artnetSocket.Send(new Acn.ArtNet.Packets.ArtPollPacket());
					artnetSocket.Send(new Acn.ArtNet.Packets.ArtPollPacket(), new RdmEndPoint(IPAddress.Parse("255.255.255.255")));
					artnetSocket.Send(new Acn.ArtNet.Packets.ArtPollPacket(), new RdmEndPoint(IPAddress.Parse("2.255.255.255")));
					artnetSocket.Send(new Acn.ArtNet.Packets.ArtPollPacket(), new RdmEndPoint(IPAddress.Parse("10.255.255.255")));
				}
                catch (Exception)
                {
                }
			}
		}

		/// <summary>
		/// Timer callbacks arrive off the UI thread, so all reads and writes of the list box are
		/// queued to the dispatcher. The next index wraps: with 5 items and index 4 selected,
		/// selectionIndex becomes 0, so automatic playback loops back to the first entry.
		/// </summary>
		private void autoTimerElapsed(object sender, EventArgs eventArgs)
		{
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
            {
                int selectionIndex = cueEntryListBox.SelectedIndex + 1;

                if (cueEntryListBox.SelectedIndex == cueEntryListBox.Items.Count - 1)
                {
                    selectionIndex = 0;
                }

                // Selection and scrolling are queued separately at Render priority, in this order,
                // so the scroll follows the new selection. Passing index minus one keeps the
                // previous entry visible above the selected one.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() =>
                {
                    cueEntryListBox.SelectedIndex = selectionIndex;
                }));

                Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() =>
                {
                    scrollToTop(selectionIndex - 1);
                }));
            }));
        }

		/// <summary>
		/// Shows the exception message after a localized prefix and marks it handled instead of
		/// letting the application terminate.
		/// </summary>
		private void dispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
            System.Windows.MessageBox.Show(string.Format(FindResource("MessageBox_ErrorMsg2") as string + " {0}", e.Exception.Message), FindResource("MessageBox_Error") as string);
            e.Handled = true;
        }

        /// <summary>
        /// Press state for the three DMX control channels. It persists between packets so each push
        /// acts only once. Volatile because socket_NewPacket writes it from the packet event.
        /// </summary>
        private volatile bool previousPressed = false;
		private volatile bool nextPressed = false;
        private volatile bool startPressed = false;

		/// <summary>
		/// Acts only on DMX packets with data. DMX channels are numbered from 1, so channel n reads
		/// DmxData[n - 1], and every channel is first checked to lie between 1 and the data length;
		/// channel 0 or one past the data is ignored. All changes go through Dispatcher.Invoke,
		/// which waits until the UI thread has applied them.
		/// </summary>
		void socket_NewPacket(object sender, Acn.Sockets.NewPacketEventArgs<Acn.ArtNet.Packets.ArtNetPacket> e)
		{
            Acn.ArtNet.Packets.ArtNetPacket packet = e.Packet;
			if (packet != null && packet.OpCode == Acn.ArtNet.ArtNetOpCodes.Dmx)
			{
                Acn.ArtNet.Packets.ArtNetDmxPacket dmxPacket = (Acn.ArtNet.Packets.ArtNetDmxPacket)packet;

				if (dmxPacket.Length > 0)
				{
					// Universe and channel numbers are read from SettingsWindow on every packet,
					// so changes from the settings dialog or a loaded file take effect with the
					// next packet.
					if (dmxPacket.Universe == SettingsWindow.dmxBrightnessUniverse && SettingsWindow.dmxBrightnessChannel > 0 && SettingsWindow.dmxBrightnessChannel <= dmxPacket.DmxData.Length)
					{
						// Example: a brightness channel of 5 reads the fifth slot, DmxData[4].
						byte brightnessValue = dmxPacket.DmxData[SettingsWindow.dmxBrightnessChannel - 1];

						// DMX values 0 to 255 map linearly onto a scale of 0.0 to 1.0. For
						// example, a value of 128 gives 128 / 255, about 0.502.
						Dispatcher.Invoke(new Action(() => { OutputControl.brightnessScale = (float)(brightnessValue / 255.0); }));
					}

					if (dmxPacket.Universe == SettingsWindow.dmxRGBUniverse)
					{
						bool changed = false;

						// Each component starts from the current override color, or 0 when none is
						// set, so a channel that is not configured keeps its old component.
						// Example: with no color set, a red channel carrying 255 and green and
						// blue unconfigured, the result is (255, 0, 0).
						byte redValue = OutputControl.color != null ? ((System.Windows.Media.Color)OutputControl.color).R : (byte)0;
						if (SettingsWindow.dmxRedChannel > 0 && SettingsWindow.dmxRedChannel <= dmxPacket.DmxData.Length)
                        {
                            // A component counts as changed only when the channel value differs
                            // from the current color.
                            byte red = dmxPacket.DmxData[SettingsWindow.dmxRedChannel - 1];

                            if (red != redValue)
                            {
                                redValue = red;

                                changed = true;
                            }
						}

                        byte greenValue = OutputControl.color != null ? ((System.Windows.Media.Color)OutputControl.color).G : (byte)0;
						if (SettingsWindow.dmxGreenChannel > 0 && SettingsWindow.dmxGreenChannel <= dmxPacket.DmxData.Length)
						{
							byte green = dmxPacket.DmxData[SettingsWindow.dmxGreenChannel - 1];

                            if (green != greenValue)
							{
								greenValue = green;

								changed = true;
							}
						}

                        byte blueValue = OutputControl.color != null ? ((System.Windows.Media.Color)OutputControl.color).B : (byte)0;
						if (SettingsWindow.dmxBlueChannel > 0 && SettingsWindow.dmxBlueChannel <= dmxPacket.DmxData.Length)
						{
							byte blue = dmxPacket.DmxData[SettingsWindow.dmxBlueChannel - 1];

							if (blue != blueValue)
							{
								blueValue = blue;

								changed = true;
							}
						}

                        // The color is rewritten only when some configured channel differs, so
                        // repeated identical DMX frames cause no call to the UI thread.
                        if ( changed )
                        {
						    Dispatcher.Invoke(new Action(() => { OutputControl.color = System.Windows.Media.Color.FromRgb(redValue, greenValue, blueValue); }));
						}
					}

                    // The three control channels act as buttons, and a value above 127 counts as
                    // pressed. An action fires only on the change from released to pressed, so a
                    // console holding 255 for many frames triggers one step. The flag resets once
                    // the value drops to 127 or below.
                    if ( dmxPacket.Universe == SettingsWindow.dmxControlUniverse )
                    {
                        if ( SettingsWindow.dmxPreviousChannel > 0 && SettingsWindow.dmxPreviousChannel <= dmxPacket.DmxData.Length )
                        {
                            // Example: frames of 200, 200, 0 and 255 select the previous entry
                            // twice, on the first 200 and on the 255.
                            if ( dmxPacket.DmxData[SettingsWindow.dmxPreviousChannel - 1] > 127 )
                            {
                                if ( !previousPressed )
                                {
                                    Dispatcher.Invoke( new Action( () => { selectPrevious(); } ) );

                                    previousPressed = true;
                                }
                            }
                            else if ( previousPressed )
                            {
                                previousPressed = false;
                            }
                        }

                        if ( SettingsWindow.dmxNextChannel > 0 && SettingsWindow.dmxNextChannel <= dmxPacket.DmxData.Length )
                        {
                            // Same button logic for the next channel, which calls selectNext and
                            // so stops at the last entry.
                            if ( dmxPacket.DmxData[SettingsWindow.dmxNextChannel - 1] > 127 )
                            {
                                if ( !nextPressed )
                                {
                                    Dispatcher.Invoke( new Action( () => { selectNext(); } ) );

                                    nextPressed = true;
                                }
                            }
                            else if ( nextPressed )
                            {
                                nextPressed = false;
                            }
                        }

                        if ( SettingsWindow.dmxStartChannel > 0 && SettingsWindow.dmxStartChannel <= dmxPacket.DmxData.Length )
                        {
                            // The start channel jumps to the first entry through gotoIndex(0),
                            // which also scrolls the list to the top.
                            if ( dmxPacket.DmxData[SettingsWindow.dmxStartChannel - 1] > 127 )
                            {
                                if ( !startPressed )
                                {
                                    Dispatcher.Invoke( new Action( () => { gotoIndex(0); } ) );

                                    startPressed = true;
                                }
                            }
                            else if ( startPressed )
                            {
                                startPressed = false;
                            }
                        }
                    }
				}
			}
		}

        /// <summary>
        /// Performs the setup that needs a loaded window or live resources: authentication, the
        /// Art-Net socket and poll timer, the auto-advance handler, the command preview hook, the
        /// list box ScrollViewer, window placement, the control window and the output windows.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
		{
            handleAuthentication();
			((App)Application.Current).authenticationChanged += handleAuthentication;

            artnetSocket.NewPacket += socket_NewPacket;
			// Listens on every local address. From here on, packets reach socket_NewPacket.
			artnetSocket.Open(IPAddress.Any, null);

			artnetTimer.Elapsed += new ElapsedEventHandler(artnetTimerElapsed);
			artnetTimer.Interval = 10000; // 10 seconds wait, then poll art-net
			artnetTimer.Start();

			// Only the handler is attached here. autoTimer starts when autoToggleButton is
			// checked.
			autoTimer.Elapsed += new ElapsedEventHandler(autoTimerElapsed);

            // Registers command_PreviewExecuted for commands routed through this window, so the
            // rich text commands it filters are blocked everywhere below it.
            System.Windows.Input.CommandManager.AddPreviewExecutedHandler(this, command_PreviewExecuted);

            // The search can only find the list box's ScrollViewer once its template has been
            // applied, which is why this runs at load and not in the constructor.
            scrollViewer = (ScrollViewer) GetScrollViewer(cueEntryListBox);

            // Sizes are based on the primary screen's working area, which excludes the taskbar.
            System.Drawing.Rectangle screenSize = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
			// A saved width and height above zero mean a previous session stored its bounds. The
			// first run has zeros and takes the default layout.
			if (Properties.Settings.Default.MainWidth > 0 && Properties.Settings.Default.MainHeight > 0)
			{
                Top = Properties.Settings.Default.MainTop;
				Left = Properties.Settings.Default.MainLeft;
				Height = Properties.Settings.Default.MainHeight;
				Width = Properties.Settings.Default.MainWidth;

				// Maximizing comes after the restored bounds are set, so un-maximizing returns to
				// the stored normal bounds.
				if (Properties.Settings.Default.MainMaximized)
				{
					WindowState = System.Windows.WindowState.Maximized;
				}

				// Limiting the maximum size to the working area keeps restored bounds from
				// exceeding the primary screen.
				MaxWidth = screenSize.Width;
				MaxHeight = screenSize.Height;
			}
			else
			{
				// Default layout: full width minus 300 pixels, in the lower half of the screen,
				// flush left. For a 1920 by 1040 working area that starts at the top, this gives
				// 1620 by 520 with Top at 520.
				Width = screenSize.Width - 300;
				Height = screenSize.Height / 2;
                Top = screenSize.Bottom - Height;
				Left = screenSize.Left;
				WindowState = System.Windows.WindowState.Normal;

				MaxWidth = screenSize.Width;
				MaxHeight = screenSize.Height;
			}

            // Created once and reused. The show, dock and topmost menu handlers only change its
            // visibility, its position and controlGrid.
            controlWindow = new ControlWindow();
            showControlsMenuItem.IsChecked = Properties.Settings.Default.ControlVisible;
            dockControlsMenuItem.IsChecked = Properties.Settings.Default.ControlDocked;
            topControlsMenuItem.IsChecked = Properties.Settings.Default.ControlTopmost;

            // Three cases. Visible and undocked shows the separate window and collapses
            // controlGrid. Visible and docked shows controlGrid instead. Hidden collapses
            // controlGrid and leaves the window unshown.
            if (showControlsMenuItem.IsChecked)
            {
                if (!dockControlsMenuItem.IsChecked)
                {
                    controlWindow.Show();
                    controlWindow.Topmost = Properties.Settings.Default.ControlTopmost;

                    // Saved control window coordinates are used only when the main window also had
                    // saved bounds. Otherwise the window sits at the main window's top, to its
                    // right, pulled back so it stays within the screen width. Example: screen
                    // 1920, main width 1620 and control width 400 give Left = min(1520, 1620) =
                    // 1520.
                    if (Properties.Settings.Default.MainWidth > 0 && Properties.Settings.Default.MainHeight > 0)
                    {
                        controlWindow.Top = Properties.Settings.Default.ControlTop;
                        controlWindow.Left = Properties.Settings.Default.ControlLeft;
                    }
                    else
                    {
                        controlWindow.Top = Top;
                        controlWindow.Left = Math.Min(screenSize.Width - controlWindow.Width, Width);
                    }

                    controlGrid.Visibility = Visibility.Collapsed;
                }
                else
                {
                    controlGrid.Visibility = Visibility.Visible;
                }
            }
            else
            {
                controlGrid.Visibility = Visibility.Collapsed;
            }

            // Forces a new layout pass after controlGrid visibility may have changed.
            InvalidateMeasure();

            // Opens the output windows for the display matrices that DisplayWindow currently
            // holds.
            setupOutputs();

            // Shows the stored label lock state. Changing IsChecked runs lockCheckBox_Checked or
            // lockCheckBox_Unchecked.
            lockCheckBox.IsChecked = SettingsWindow.labelLocked;
		}

		/// <summary>
		/// Central reaction to a new selection. It copies the label into the label box, pushes the
		/// entry to every output window, refreshes the buttons and the per-entry transition,
		/// brightness and time controls, and updates the goto range. The entry is read through
		/// selectedCueEntryControl, so that property must already point at the newly selected
		/// control when this runs.
		/// </summary>
		private void cueEntryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
            if (cueEntryListBox.SelectedIndex > -1)
            {
                // selectedCueEntry changes only here, and only for a valid index. While nothing is
                // selected, it keeps the previous entry.
                selectedCueEntry = selectedCueEntryControl.cueEntry;
                if (selectedCueEntry is CueEntry)
                {
                    // Writing the label box raises labelTextBox_TextChanged, which writes the same
                    // label back to the entry and marks the track unsaved.
                    labelTextBox.Text = selectedCueEntry.label;
                }

                foreach (MatrixWindow matrixWindow in outputs)
                {
                    if (matrixWindow != null)
                    {
                        if (matrixWindow.output != null)
                        {
                            // Output windows switch to the entry through changeContent. Freshly
                            // built windows in setupOutputs and loadDisplaySettings receive it
                            // through setContent instead.
                            matrixWindow.output.changeContent(selectedCueEntry);
                        }
                    }
                }

                // Same button rules as the editing branch of RaisePropertyChanged, plus the add
                // buttons, which follow edit mode alone.
                previousButton.IsEnabled =  cueEntryListBox.SelectedIndex > 0;
                moveUpButton.IsEnabled = previousButton.IsEnabled && editing;
                nextButton.IsEnabled = cueEntryListBox.SelectedIndex < (cueEntryListBox.Items.Count - 1);
                moveDownButton.IsEnabled = nextButton.IsEnabled && editing;
                removeButton.IsEnabled = editing && cueEntryListBox.Items.Count > 1;
                addBeforeButton.IsEnabled = addAfterButton.IsEnabled = editing;

                // Setting these controls raises their own handlers, which write the same values
                // back into selectedCueEntry.
                transitionVRadioButton.IsChecked = selectedCueEntry.transition == Transition.V;
                transitionXRadioButton.IsChecked = !transitionVRadioButton.IsChecked;
                // Brightness is stored in steps of ten, and the combo box index is brightness / 10
                // using integer division. For example, 70 selects index 7, and so would 75.
                brightnessComboBox.SelectedIndex = selectedCueEntry.brightness / 10;
                // The time is converted to the string form used by the combo box items, so an
                // entry time that matches no item leaves nothing selected.
                transitionTimeComboBox.SelectedItem = Converters.doubleToDoubleTime.Convert(selectedCueEntry.transitionTime, typeof(string), null, null);
            }
            else
            {
                previousButton.IsEnabled = false;
                moveUpButton.IsEnabled = false;
                nextButton.IsEnabled = false;
                moveDownButton.IsEnabled = false;
                removeButton.IsEnabled = false;
                addBeforeButton.IsEnabled = addAfterButton.IsEnabled = false;

                // With nothing selected, the handler requests the first entry, which raises this
                // handler again with index 0 when the list has entries.
                cueEntryListBox.SelectedIndex = 0;
            }

            // The goto spinner counts from 1: with 5 entries it allows 1 to 5, and with none it is
            // pinned to 0.
            gotoIndexUpDown.MinValue = cueEntryListBox.Items.Count > 0 ? 1 : 0;
            gotoIndexUpDown.MaxValue = cueEntryListBox.Items.Count;
            if ( cueEntryListBox.Items.Count > 0 && gotoIndexUpDown.Value == 0 )
            {
                gotoIndexUpDown.Value = 1;
            }
            else if ( cueEntryListBox.Items.Count == 0 && gotoIndexUpDown.Value > 0 )
            {
                gotoIndexUpDown.Value = 0;
            }
        }

        /// <summary>
        /// Steps one entry up and does nothing at the first entry. The scroll target is one above
        /// the new selection, so the previous entry stays visible at the top.
        /// </summary>
        public void selectPrevious()
        {
            if (cueEntryListBox.SelectedIndex > 0)
            {
                int selectionIndex = cueEntryListBox.SelectedIndex - 1;

                cueEntryListBox.SelectedIndex = selectionIndex;
                scrollToTop(selectionIndex - 1);
            }
        }

        /// <summary>
        /// Steps one entry down and stops at the last entry without wrapping, unlike
        /// autoTimerElapsed.
        /// </summary>
        public void selectNext()
        {
            if (cueEntryListBox.SelectedIndex < cueEntryListBox.Items.Count - 1)
            {
                int selectionIndex = cueEntryListBox.SelectedIndex + 1;

                cueEntryListBox.SelectedIndex = selectionIndex;
                scrollToTop(selectionIndex - 1);
            }
        }

        /// <summary>
        /// Preview handler for the window. B is swallowed unless focus is in a control whose type
        /// is named TextBoxAdv, so the letter can still be typed into rich text. KeyUp is a
        /// separate event, and Window_KeyUp toggles panic on it. Ctrl+S saves from anywhere in the
        /// window.
        /// </summary>
        private void PreviewKeyDown_Clicked(object sender, KeyEventArgs e)
        {
            if ( e.Key == Key.B && ( Keyboard.FocusedElement == null || Keyboard.FocusedElement.GetType().Name != "TextBoxAdv" ) )
            {
                e.Handled = true;
            }

            if ( e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control )
            {
                // Saving here does not mark the key handled, so the key press continues to other
                // handlers.
                save();
            }
        }

        private void previousButton_Click(object sender, RoutedEventArgs e)
		{
            selectPrevious();

            // Marking the click handled stops it from bubbling to containers.
            e.Handled = true;
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            selectNext();

            e.Handled = true;
        }

        /// <summary>
        /// Makes the item at index the first visible row. It scrolls to the bottom first, so
        /// ScrollIntoView has to scroll upward and stops with the item at the top edge. The index
        /// is clamped to the list, so callers may pass selection minus one or minus two; for
        /// example, -1 becomes 0.
        /// </summary>
        private void scrollToTop(int index)
        {
            if (cueEntryListBox.Items.Count == 0)
            {
                return;
            }

            if (index < 0)
            {
                index = 0;
            }
            else if (index > cueEntryListBox.Items.Count - 1)
            {
                index = cueEntryListBox.Items.Count - 1;
            }

            // Requires scrollViewer, so this must not run before Window_Loaded has found it.
            scrollViewer.ScrollToBottom();
            cueEntryListBox.ScrollIntoView(cueEntryListBox.Items[index]);
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found,
        /// including the argument itself, or null when there is none.
        /// </summary>
        public static DependencyObject GetScrollViewer(DependencyObject o)
        {
            if (o is ScrollViewer)
            {
                return (ScrollViewer)o;
            }

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(o, i);

                DependencyObject result = GetScrollViewer(child);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Hides or shows content on every output window without changing the selection. The panic
        /// toggle drives it.
        /// </summary>
        public void setContentVisible(bool visible)
        {
            foreach (MatrixWindow matrixWindow in outputs)
            {
                if (matrixWindow != null)
                {
                    if (matrixWindow.output != null)
                    {
                        matrixWindow.output.setContentVisibility(visible);
                    }
                }
            }
        }

        private void panicToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Panic on blanks every output.
            setContentVisible(false);
        }

        private void panicToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Panic off restores every output.
            setContentVisible(true);
        }

        /// <summary>
        /// Runs both for a real exit and for the reload triggered by createNew. Only a real exit
        /// asks for confirmation, and declining cancels before anything is torn down.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
            if (exit)
            {
                if (System.Windows.MessageBox.Show(FindResource("MessageBox_WindowClosing") as string, FindResource("MessageBox_Confirmation") as string, MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            ((App)Application.Current).authenticationChanged -= handleAuthentication;
            SettingsWindow.titleUpdate -= updateTitle;
            // The packet handler is detached before the socket closes.
            if ( artnetSocket != null )
            {
                artnetSocket.NewPacket -= socket_NewPacket;
                artnetSocket.Close();
            }

            // Both timers lose their handlers and stop, ending polling and auto-advance.
            artnetTimer.Elapsed -= artnetTimerElapsed;
			artnetTimer.Stop();

			autoTimer.Elapsed -= autoTimerElapsed;
			autoTimer.Stop();

			Dispatcher.UnhandledException -= dispatcherUnhandledException;

			// Every view and output window gets preventClosing cleared before Close, the same
			// teardown setupOutputs uses.
			foreach (MatrixWindow matrixWindow in outputs)
			{
				if (matrixWindow != null)
				{
					foreach (OutputView outputView in matrixWindow.views)
					{
						outputView.preventClosing = false;
						outputView.Close();
					}

					if (matrixWindow.output != null)
					{
						matrixWindow.output.preventClosing = false;
						matrixWindow.output.Close();
					}
				}
			}

			// The control window gets its own exit flag set before Close, and the reference is
			// dropped afterwards.
			controlWindow.exit = true;
			controlWindow.Close();
            controlWindow = null;

			// Empties the tracked texts, the controls, the cue and the undo history, so nothing
			// from this track carries over into a window created by createNew.
			searchableTexts.Clear();
			cueEntryControls.Clear();
			cue.Clear();
			CommandManager.clear();

            // Clearing the singleton lets the next MainWindow constructor initialise normally.
            instance = null;

			// While maximized, RestoreBounds holds the normal-state rectangle, so that is stored
			// together with the maximized flag. Window_Loaded applies the bounds and then
			// maximizes.
			if (WindowState == System.Windows.WindowState.Maximized)
			{
				Properties.Settings.Default.MainTop = RestoreBounds.Top;
				Properties.Settings.Default.MainLeft = RestoreBounds.Left;
				Properties.Settings.Default.MainHeight = RestoreBounds.Height;
				Properties.Settings.Default.MainWidth = RestoreBounds.Width;
				Properties.Settings.Default.MainMaximized = true;
            }
			else
			{
				Properties.Settings.Default.MainTop = Top;
				Properties.Settings.Default.MainLeft = Left;
				Properties.Settings.Default.MainHeight = Height;
				Properties.Settings.Default.MainWidth = Width;
				Properties.Settings.Default.MainMaximized = false;
			}

			// Menu states are saved so that Window_Loaded can restore the control window's
			// visibility, docking and topmost setting.
			Properties.Settings.Default.ControlVisible = showControlsMenuItem.IsChecked;
            Properties.Settings.Default.ControlDocked = dockControlsMenuItem.IsChecked;
            Properties.Settings.Default.ControlTopmost = topControlsMenuItem.IsChecked;
            Properties.Settings.Default.Save();
        }

        public void New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Same path as the menu item: confirmation, then a fresh start.
            createNew();
        }

        private void newMenuItem_Click(object sender, RoutedEventArgs e)
        {
            createNew();
        }

        /// <summary>
        /// After confirmation, a TextFormatterWindow opens and this window closes without the exit
        /// prompt, because exit is set to false first.
        /// </summary>
        private void createNew()
        {
            if ( MessageBox.Show(this, FindResource("MessageBox_CreateNewTrack") as string, FindResource("MessageBox_Confirmation") as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes )
            {
                new TextFormatterWindow().Show();

                exit = false;
                Close();

                instance = null;
            }
        }

        public void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Opens with the replace warning, like the menu item.
            open();
        }

        private void openMenuItem_Click(object sender, RoutedEventArgs e)
        {
            open();
        }

        /// <summary>
        /// Loads an .stf track and replaces the current cue and undo history. Values are read in
        /// the exact order save(Stream) wrote them, and each one is read even when the user
        /// declines to apply it, because the reader must pass over it to reach the next field.
        /// showwarning false skips the replace confirmation, which insertCue relies on.
        /// </summary>
        private void open(bool showwarning = true)
        {
            if ( showwarning && System.Windows.MessageBox.Show(FindResource("MessageBox_OpenNewTrack") as string, FindResource("MessageBox_Confirmation") as string, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes )
            {
                return;
            }

            // The dialog starts in the last folder used for opening. That folder is updated as
            // soon as a file is chosen, before parsing.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = SettingsWindow.lastOpenFolder;
            dlg.Filter = "Supertitle Track file (*.stf)|*.stf";
            if ( dlg.ShowDialog() == true )
            {
                SettingsWindow.lastOpenFolder = System.IO.Path.GetDirectoryName(dlg.FileName);

                try
                {
                    // The reader is disposed when this block ends, while the entry callbacks
                    // queued below run later. They use only values already read, never the reader.
                    using (BinaryReader reader = new BinaryReader(dlg.OpenFile()))
                    {
                        // Clearing happens before any parsing, so a file that fails to read still
                        // leaves the track emptied.
                        cueEntryControls.Clear();
                        cue.Clear();
                        CommandManager.clear();

                        // Defaults for files whose first string is a plain font name: such files
                        // count as version 1.0.0.
                        string versionMajor = "1";
                        string versionMinor = "0";
                        string versionRevision = "0";

                        FontFamily font = null;
                        string fontName = reader.ReadString();
                        // Newer files start with App.versionHeader followed by a dotted version,
                        // and the font name comes as a second string. Older files start directly
                        // with the font name. Example: a header ending in 1.2.3 gives major 1,
                        // minor 2 and revision 3, and missing components keep their defaults.
                        if ( fontName.StartsWith( App.versionHeader ) )
                        {
                            string[] versionComponents = fontName.Substring( App.versionHeader.Length ).Split( '.' );
                            if ( versionComponents.Length > 0 )
                            {
                                versionMajor = versionComponents[0];

                                if ( versionComponents.Length > 1 )
                                {
                                    versionMinor = versionComponents[1];

                                    if ( versionComponents.Length > 2 )
                                    {
                                        versionRevision = versionComponents[2];
                                    }
                                }
                            }

                            // The font name follows the header only in headed files, so this is
                            // the second read of the stream.
                            font = new FontFamily( reader.ReadString() );
                        }
                        else
                        {
                            font = new FontFamily( fontName );
                        }

                        // Each flag gates fields that only newer files contain, so the reads below
                        // must stay in the same order as the writes in save(Stream). The major and
                        // minor components are compared as numbers, the revision, which may end in
                        // a letter as in "1G", as a string without case.
                        int.TryParse( versionMajor, out int major );
                        int.TryParse( versionMinor, out int minor );
                        // Worked example: version 1.2.0 makes isAtLeast_1_2 true, but
                        // isAtLeast_1_2_1 compares 0 with 1 and is false, so entries are read
                        // without isCustomLocked. Version 2.0 passes both checks. A major or minor
                        // that does not parse becomes 0 through TryParse.
                        bool isAtLeast_1_2 = major > 1 || major == 1 && minor >= 2;
                        bool isAtLeast_1_2_1 = major > 1 || major == 1 && ( minor > 2 || minor == 2 && String.Compare( versionRevision, "1", System.StringComparison.InvariantCultureIgnoreCase ) >= 0 );
                        // The DMX start channel was written by a "1.1.1G"-or-later build, and by
                        // every file that isAtLeast_1_2 accepts.
                        bool hasStartChannel = isAtLeast_1_2 || ( major >= 1 && minor >= 1 && String.Compare( versionRevision, "1G", System.StringComparison.InvariantCultureIgnoreCase ) >= 0 );

						// fontSize comes before the three 1.2 fields in the stream, in the same
						// order save(Stream) writes them.
						int fontSize = reader.ReadInt32();

						double pageSpacingTop;
						double lineSpacing;
						int defaultLanguageIndex;
						// Files older than 1.2 lack these three values and get zero top spacing,
						// single line spacing and language index 0.
						if ( isAtLeast_1_2 )
                        {
							pageSpacingTop = reader.ReadDouble();
							lineSpacing = reader.ReadDouble();
							defaultLanguageIndex = reader.ReadInt32();
						}
						else
                        {
							pageSpacingTop = 0.0;
							lineSpacing = 1.0;
							defaultLanguageIndex = 0;
						}

						// Bold and italic are stored as flags: true means bold and italic, false
						// means normal.
						FontWeight fontWeight = reader.ReadBoolean() ? FontWeights.Bold : FontWeights.Normal;
                        FontStyle fontStyle = reader.ReadBoolean() ? FontStyles.Italic : FontStyles.Normal;
                        // Enum values are stored as single bytes, and these casts map them back by
                        // numeric value.
                        System.Windows.TextAlignment textAlignment = ( System.Windows.TextAlignment ) reader.ReadByte();
                        byte redValue = reader.ReadByte();
						byte greenValue = reader.ReadByte();
						byte blueValue = reader.ReadByte();
						Transition defaultTransition = ( Transition ) reader.ReadByte();
						double defaultTransitionTime = reader.ReadDouble();
						byte defaultBrightness = reader.ReadByte();
						int lines = reader.ReadInt32();
						bool passwordRequired = reader.ReadBoolean();
                        string passwordString = reader.ReadString();
                        // Nine DMX integers follow in a fixed order: brightness universe and
                        // channel, RGB universe, red, green and blue channels, control universe,
                        // previous and next.
                        int dmxBrightnessUniverse = reader.ReadInt32();
                        int dmxBrightnessChannel = reader.ReadInt32();
                        int dmxRGBUniverse = reader.ReadInt32();
                        int dmxRedChannel = reader.ReadInt32();
                        int dmxGreenChannel = reader.ReadInt32();
                        int dmxBlueChannel = reader.ReadInt32();
                        int dmxControlUniverse = reader.ReadInt32();
                        int dmxPreviousChannel = reader.ReadInt32();
                        int dmxNextChannel = reader.ReadInt32();
                        // -1 marks an absent start channel. It is never applied, because the
                        // settings branch below substitutes 0 when hasStartChannel is false.
                        int dmxStartChannel = hasStartChannel ? reader.ReadInt32() : -1;

                        // The file's general settings replace SettingsWindow's only after
                        // confirmation. Declining keeps the current settings, and the entries are
                        // still loaded.
                        if ( MessageBox.Show(this, FindResource("MessageBox_OverwrideGeneralSettings") as string, FindResource("MessageBox_Confirmation") as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes )
                        {
                            SettingsWindow.font = font;
                            SettingsWindow.fontSize = fontSize;
                            SettingsWindow.fontWeight = fontWeight;
                            SettingsWindow.fontStyle = fontStyle;
                            SettingsWindow.pageSpacingTop = pageSpacingTop;
                            SettingsWindow.lineSpacing = lineSpacing;
                            SettingsWindow.textAlignment = textAlignment;
                            SettingsWindow.textColor = Color.FromRgb(redValue, greenValue, blueValue);
                            SettingsWindow.defaultTransition = defaultTransition;
                            SettingsWindow.defaultTransitionTime = defaultTransitionTime;
                            SettingsWindow.defaultBrightness = defaultBrightness;
                            SettingsWindow.lines = lines;
							SettingsWindow.defaultLanguageIndex = defaultLanguageIndex;
							// updateLanguage receives the new index right after
							// defaultLanguageIndex has been stored.
							SettingsWindow.updateLanguage(defaultLanguageIndex);
                            SettingsWindow.passwordRequired = passwordRequired;
                            SettingsWindow.passwordString = passwordString;
                            SettingsWindow.dmxBrightnessUniverse = dmxBrightnessUniverse;
                            SettingsWindow.dmxBrightnessChannel = dmxBrightnessChannel;
                            SettingsWindow.dmxRGBUniverse = dmxRGBUniverse;
                            SettingsWindow.dmxRedChannel = dmxRedChannel;
                            SettingsWindow.dmxGreenChannel = dmxGreenChannel;
                            SettingsWindow.dmxBlueChannel = dmxBlueChannel;
                            SettingsWindow.dmxControlUniverse = dmxControlUniverse;
                            SettingsWindow.dmxPreviousChannel = dmxPreviousChannel;
                            SettingsWindow.dmxNextChannel = dmxNextChannel;

                            if ( hasStartChannel )
                            {
                                SettingsWindow.dmxStartChannel = dmxStartChannel;
                            }
                            else
                            {
                                // 0 disables the start channel, because socket_NewPacket ignores
                                // channel numbers below 1.
                                SettingsWindow.dmxStartChannel = 0;
                            }
                        }

                        // Display layout: element size, target screen index, then each matrix with
                        // its size, language layout, language flags and element placements.
                        int elementDimension = reader.ReadInt32();
                        int display = reader.ReadInt32();
                        List<DisplayWindow.DisplayMatrix> displayMatrices = new List<DisplayWindow.DisplayMatrix>();
                        int displayMatricesCount = reader.ReadInt32();
                        for (int i = 0; i < displayMatricesCount; ++i)
                        {
                            DisplayWindow.DisplayMatrix displayMatrix = new DisplayWindow.DisplayMatrix();

                            displayMatrix.dimensionX = reader.ReadInt32();
                            displayMatrix.dimensionY = reader.ReadInt32();
                            // Orientation is stored as a byte and cast back by value.
                            displayMatrix.languageAlignment = (System.Windows.Controls.Orientation) reader.ReadByte();
                            displayMatrix.language1 = reader.ReadBoolean();
                            displayMatrix.language2 = reader.ReadBoolean();

                            int placementsCount = reader.ReadInt32();
                            // Each placement holds its own x and y followed by the x and y of its
                            // element.
                            for (int j = 0; j < placementsCount; ++j)
                            {
                                DisplayWindow.ElementPlacement placement = new DisplayWindow.ElementPlacement();

                                placement.x = reader.ReadInt32();
                                placement.y = reader.ReadInt32();
                                placement.element.x = reader.ReadInt32();
                                placement.element.y = reader.ReadInt32();

                                displayMatrix.placements.Add(placement);
                            }

                            displayMatrices.Add(displayMatrix);
                        }

                        // Display settings are applied only after confirmation. DisplayWindow's
                        // list is then cleared and refilled, and setupOutputs at the end rebuilds
                        // the windows from whichever list is current.
                        if (MessageBox.Show(this, FindResource("MessageBox_OverwrideDisplaySettings") as string, FindResource("MessageBox_Confirmation") as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            DisplayWindow.elementDimension = elementDimension;
                            DisplayWindow.display = display;
                            DisplayWindow.displayMatrices.Clear();
                            DisplayWindow.displayMatrices.AddRange(displayMatrices);
                        }

                        // labelLocked is applied from the file regardless of either confirmation,
                        // and the lock box is updated to match.
                        SettingsWindow.labelLocked = reader.ReadBoolean();
                        lockCheckBox.IsChecked = SettingsWindow.labelLocked;

                        // The busy indicator stays up until the last queued callback clears it,
                        // after every entry has been added.
                        busyIndicator.IsBusy = true;

                        string busyText = "Creating Title List...";
                        busyIndicator.LoadingDescription = busyText;

                        // Each entry starts with common fields: type byte, label, index,
                        // transition byte, brightness, transition time and, from 1.2.1 on,
                        // isCustomLocked. Data specific to the type follows.
                        int cueEntryCount = reader.ReadInt32();
                        for (int i = 0; i < cueEntryCount; ++i)
                        {
                            CueEntryType cueEntryType = (CueEntryType)reader.ReadByte();
                            string label = reader.ReadString();
                            int index = reader.ReadInt32();
                            Transition transition = (Transition)reader.ReadByte();
                            byte brightness = reader.ReadByte();
                            double transitionTime = reader.ReadDouble();
							bool isCustomLocked;
							if ( isAtLeast_1_2_1 )
                            {
								// Only files from 1.2.1 on carry this flag; older ones leave
								// entries unlocked.
								isCustomLocked = reader.ReadBoolean();
							}
							else
                            {
								isCustomLocked = false;
                            }

							// Declared inside the loop, so each queued callback captures its own
							// position for the progress text. With 40 entries, the tenth callback
							// shows (10/40) and 25 percent.
							int count = i + 1;

                            switch (cueEntryType)
                            {
                                case CueEntryType.TEXT:
                                    CueEntryText cueEntryText = new CueEntryText();

                                    cueEntryText.label = label;
                                    cueEntryText.index = index;
                                    cueEntryText.transition = transition;
                                    cueEntryText.brightness = brightness;
                                    cueEntryText.transitionTime = transitionTime;
									cueEntryText.isCustomLocked = isCustomLocked;

									// Version 1.0 files store each language as five plain strings,
									// one per line. They are joined with newlines, loaded as plain
									// text and saved again as XAML, so the entry matches newer
									// files. Formatting comes from the current SettingsWindow
									// values, which may just have been replaced from this file.
									if ( versionMajor == "1" && versionMinor == "0" )
                                    {
                                        StringBuilder sb1 = new StringBuilder();
                                        StringBuilder sb2 = new StringBuilder();

                                        sb1.AppendLine( reader.ReadString() );
                                        sb1.AppendLine( reader.ReadString() );
                                        sb1.AppendLine( reader.ReadString() );
                                        sb1.AppendLine( reader.ReadString() );
                                        sb1.AppendLine( reader.ReadString() );

                                        sb2.AppendLine( reader.ReadString() );
                                        sb2.AppendLine( reader.ReadString() );
                                        sb2.AppendLine( reader.ReadString() );
                                        sb2.AppendLine( reader.ReadString() );
                                        sb2.AppendLine( reader.ReadString() );

                                        // A new offscreen rich text box per 1.0 entry, reused for
                                        // both of its languages.
                                        SfRichTextBoxAdvExtension richTextBox = new SfRichTextBoxAdvExtension();
                                        richTextBox.FontFamily = SettingsWindow.font;
                                        richTextBox.FontSize = SettingsWindow.fontSize;
                                        richTextBox.FontStyle = SettingsWindow.fontStyle;
                                        richTextBox.FontWeight = SettingsWindow.fontWeight;

                                        richTextBox.Load( new MemoryStream( Encoding.UTF8.GetBytes( sb1.ToString() ) ), FormatType.Text );

                                        // Only the first section is formatted. Every paragraph in
                                        // it gets the configured alignment and zero spacing, and
                                        // every span gets the configured font, size, style, weight
                                        // and color.
                                        foreach ( Syncfusion.Windows.Controls.RichTextBoxAdv.Node node in richTextBox.Document.Sections.First().Blocks )
                                        {
                                            if ( node is Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv )
                                            {
                                                Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv paragraph = ( Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv ) node;
                                                paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                                                paragraph.ParagraphFormat.BeforeSpacing = 0.0;
                                                paragraph.ParagraphFormat.AfterSpacing = 0.0;

                                                foreach ( Syncfusion.Windows.Controls.RichTextBoxAdv.Node node1 in paragraph.Inlines )
                                                {
                                                    if ( node1 is Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv )
                                                    {
                                                        Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv span = ( Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv ) node1;

                                                        span.CharacterFormat.FontFamily = SettingsWindow.font;
                                                        span.CharacterFormat.FontSize = SettingsWindow.fontSize;
                                                        span.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                                                        span.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;

                                                        span.CharacterFormat.FontColor = SettingsWindow.textColor;
                                                    }
                                                }
                                            }
                                        }

                                        Stream richTextBoxTextPartStream = new MemoryStream();
                                        // Saving with FormatType.Xaml produces the XAML string
                                        // that text controls and outputs work with, stored here in
                                        // text1.
                                        richTextBox.Save(richTextBoxTextPartStream, FormatType.Xaml);
                                        richTextBoxTextPartStream.Position = 0;

                                        using (StreamReader sr = new StreamReader(richTextBoxTextPartStream))
                                        {
                                            cueEntryText.text1 = sr.ReadToEnd();
                                        }

                                        // The same control is reused for the second language; Load
                                        // replaces the first language's document.
                                        richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes( sb2.ToString() ) ), FormatType.Text);

                                        foreach ( Syncfusion.Windows.Controls.RichTextBoxAdv.Node node in richTextBox.Document.Sections.First().Blocks )
                                        {
                                            if ( node is Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv )
                                            {
                                                Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv paragraph = ( Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv ) node;
                                                paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                                                paragraph.ParagraphFormat.BeforeSpacing = 0.0;
                                                paragraph.ParagraphFormat.AfterSpacing = 0.0;

                                                foreach ( Syncfusion.Windows.Controls.RichTextBoxAdv.Node node1 in paragraph.Inlines )
                                                {
                                                    if ( node1 is Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv )
                                                    {
                                                        Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv span = ( Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv ) node1;

                                                        span.CharacterFormat.FontFamily = SettingsWindow.font;
                                                        span.CharacterFormat.FontSize = SettingsWindow.fontSize;
                                                        span.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                                                        span.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;

                                                        span.CharacterFormat.FontColor = SettingsWindow.textColor;
                                                    }
                                                }
                                            }
                                        }

                                        richTextBoxTextPartStream = new MemoryStream();
                                        richTextBox.Save( richTextBoxTextPartStream, FormatType.Xaml );
                                        richTextBoxTextPartStream.Position = 0;

                                        using ( StreamReader sr = new StreamReader( richTextBoxTextPartStream ) )
                                        {
                                            cueEntryText.text2 = sr.ReadToEnd();
                                        }
                                    }
                                    else
                                    {
                                        // Any version other than exactly 1.0 stores both languages
                                        // directly as XAML strings.
                                        cueEntryText.text1 = reader.ReadString();
                                        cueEntryText.text2 = reader.ReadString();
                                    }

                                    // Adding to the cue and creating controls is queued at
                                    // Background priority. The window stays responsive and the
                                    // busy indicator can repaint between entries, and the
                                    // callbacks run in the order they were queued.
                                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                                        // The file's label is saved before cue.Add and written
                                        // back afterwards, so whatever label Add leaves on the
                                        // entry is replaced by the stored one.
                                        string label1 = cueEntryText.label;

                                        cue.Add(cueEntryText);

                                        cueEntryText.label = label1;

                                        CueEntryControlText cueEntryControlText = new CueEntryControlText(cueEntryText);

                                        // The rich text boxes exist only once the control has
                                        // loaded, so read-only state for the current edit mode is
                                        // applied on Loaded.
                                        cueEntryControlText.Loaded += delegate( object sender, RoutedEventArgs args )
                                        {
                                            if ( cueEntryControlText.language1RichTextBox != null ) cueEntryControlText.language1RichTextBox.IsReadOnly = !editing;
                                            if ( cueEntryControlText.language2RichTextBox != null ) cueEntryControlText.language2RichTextBox.IsReadOnly = !editing;
                                        };

                                        // The layout follows the current display properties before
                                        // the control is added to the list.
                                        cueEntryControlText.adjustDisplay( _displayProperties );

                                        cueEntryControls.Add(cueEntryControlText);

                                        // Progress counts entries added so far against the total
                                        // read from the file.
                                        busyIndicator.LoadingDescription = busyText + "\n(" + count + "/" + cueEntryCount + ")";
                                        busyIndicator.ProgressValue = ((double) count / cueEntryCount) * 100;
                                    }));
                                    break;
                                   
                                // Video entries carry a source string and a stretch byte. Their
                                // controls get no edit-mode handler and no display adjustment.
                                case CueEntryType.VIDEO:
                                    CueEntryVideo cueEntryVideo = new CueEntryVideo();

                                    cueEntryVideo.label = label;
                                    cueEntryVideo.index = index;
                                    cueEntryVideo.transition = transition;
                                    cueEntryVideo.brightness = brightness;
                                    cueEntryVideo.transitionTime = transitionTime;

                                    // The stretch byte is cast back to the Stretch enum by value.
                                    cueEntryVideo.source = reader.ReadString();
                                    cueEntryVideo.stretch = (System.Windows.Media.Stretch)reader.ReadByte();

                                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                                        string label1 = cueEntryVideo.label;
                                        
                                        cue.Add(cueEntryVideo);

                                        cueEntryVideo.label = label1;

                                        CueEntryControlVideo cueEntryControlVideo = new CueEntryControlVideo(cueEntryVideo);
                                        cueEntryControls.Add(cueEntryControlVideo);

                                        busyIndicator.LoadingDescription = busyText + "\n(" + count + "/" + cueEntryCount + ")";
                                        busyIndicator.ProgressValue = ((double)count / cueEntryCount) * 100;
                                    }));
                                    break;
                                    
                                // Image entries use the same layout and handling as video entries.
                                case CueEntryType.IMAGE:
                                    CueEntryImage cueEntryImage = new CueEntryImage();

                                    cueEntryImage.label = label;
                                    cueEntryImage.index = index;
                                    cueEntryImage.transition = transition;
                                    cueEntryImage.brightness = brightness;
                                    cueEntryImage.transitionTime = transitionTime;

                                    cueEntryImage.source = reader.ReadString();
                                    cueEntryImage.stretch = (System.Windows.Media.Stretch)reader.ReadByte();

                                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                                        string label1 = cueEntryImage.label;
                                        
                                        cue.Add(cueEntryImage);

                                        cueEntryImage.label = label1;

                                        CueEntryControlImage cueEntryControlImage = new CueEntryControlImage(cueEntryImage);
                                        cueEntryControls.Add(cueEntryControlImage);

                                        busyIndicator.LoadingDescription = busyText + "\n(" + count + "/" + cueEntryCount + ")";
                                        busyIndicator.ProgressValue = ((double)count / cueEntryCount) * 100;
                                    }));
                                    break;
                            }
                        }

                        // Queued after every entry callback at the same priority, so it runs last.
                        // It selects the first entry if none is selected, forces a full garbage
                        // collection including finalizers, and hides the busy indicator.
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                            if (cueEntryListBox.SelectedIndex < 0)
                            {
                                cueEntryListBox.SelectedIndex = 0;
                            }

                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();

                            busyIndicator.IsBusy = false;
                        }));
                    }

                    // These steps run before the queued callbacks, while the list box still holds
                    // no entries. The final callback selects the first entry once they exist.
                    openFilePath = dlg.FileName;
                    updateTitle();

                    cueEntryListBox.SelectedIndex = 0;

                    // Each output window receives the currently selected entry, if any, and
                    // rereads settings that the file may have replaced.
                    foreach (MatrixWindow matrixWindow in outputs)
                    {
                        if (matrixWindow != null)
                        {
                            if (matrixWindow.output != null)
                            {
                                if (selectedCueEntry != null)
                                {
                                    matrixWindow.output.changeContent(selectedCueEntry);
                                }
                                matrixWindow.output.updateSettings();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    busyIndicator.IsBusy = false;
                    // Any read or parse failure shows a generic error. Entries queued before the
                    // failure are still added by their callbacks, but the final callback that
                    // selects and hides the indicator was never queued, so the indicator is hidden
                    // here.
                    System.Windows.MessageBox.Show(FindResource("MessageBox_ErrorMsg1") as string, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Outputs are rebuilt after every file chosen, on success or failure, so display
                // settings taken from the file take effect.
                setupOutputs();
            }
        }

        /// <summary>
        /// Rebuilds the title from the version, the authentication state and the open path. The
        /// result has no unsaved asterisk.
        /// </summary>
        public void updateTitle()
        {
            App app = ((App)Application.Current);
            Title = "Supertitle " + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision + " " + (app.authenticated ? FindResource("MainWindow_Authenticated") as string : FindResource("MainWindow_NotAuthenticated") as string) + " | " + (FindResource("MainWindow_OpenTrack") as string) + openFilePath;
        }

        public void OpenVicom_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            openVicom();
        }

        private void openVicomMenuItem_Click(object sender, RoutedEventArgs e)
        {
            openVicom();
        }

        /// <summary>
        /// Imports a Vicom .vsf text file. As read here, it has a fixed first line, then version,
        /// font, size, color, title, author, speed and direction lines. Then come tracks that each
        /// begin with --bot and hold text lines up to --eot, each followed by a label, transition
        /// time, direction and one skipped line. Every track becomes a text entry with the track
        /// text as its first language and an empty second language.
        /// </summary>
        private void openVicom()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = SettingsWindow.lastOpenFolder;
            dlg.Filter = "Vicom Surtitle file (*.vsf)|*.vsf";
            if ( dlg.ShowDialog() == true )
            {
                SettingsWindow.lastOpenFolder = System.IO.Path.GetDirectoryName(dlg.FileName);

                try
                {
                    // The StreamReader uses its default encoding detection on the file.
                    using (StreamReader reader = new StreamReader(dlg.OpenFile()))
                    {
                        cueEntryControls.Clear();
                        cue.Clear();
                        CommandManager.clear();

                        // The exact first line identifies the format. Anything else throws, and
                        // the catch below reports it.
                        if (reader.ReadLine() != "VICOM SURTITLE FILE")
                        {
                            throw new ArgumentException("File is not a valid Vicom Surtitle format!");
                        }

                        // Version, title and author are read only to advance past their lines.
                        string version = reader.ReadLine();

                        string font = reader.ReadLine();
                        string size = reader.ReadLine();
                        string color = reader.ReadLine();

                        string title = reader.ReadLine();
                        string author = reader.ReadLine();
                        string speed = reader.ReadLine();
                        string direction = reader.ReadLine();

                        bool settingsChanged = false;

                        // Only after confirmation are font, size, color, speed and direction
                        // applied, with top spacing and line spacing reset to 0 and 1.0. A value
                        // that fails to parse here aborts the whole import through the catch
                        // block.
                        if ( MessageBox.Show( this, FindResource( "MessageBox_OverwrideGeneralSettings" ) as string, FindResource( "MessageBox_Confirmation" ) as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes )
                        {
                            SettingsWindow.font = new FontFamily( font );
                            SettingsWindow.fontSize = int.Parse( size );
							SettingsWindow.pageSpacingTop = 0;
							SettingsWindow.lineSpacing = 1.0;
							// Colors come in two spellings: a cl prefix in front of a name that
							// ColorConverter accepts, or a $ prefix that is replaced with # for a
							// hex value. Example: clRed becomes Red, and $FF0000 becomes #FF0000.
							if ( color.StartsWith( "cl" ) )
                            {
                                color = color.Substring( "cl".Length );
                            }
                            else {
                                color = color.Replace( "$", "#" );
                            }
                            SettingsWindow.textColor = ( Color ) ColorConverter.ConvertFromString( color );
                            // double.Parse uses the current culture, so the decimal separator in
                            // the file must match it.
                            SettingsWindow.defaultTransitionTime = double.Parse( speed );
                            // Any direction other than V counts as X.
                            SettingsWindow.defaultTransition = direction == "V" ? Transition.V : Transition.X;

                            foreach (CueEntryControl cueEntryControl in cueEntryControls)
                            {
                                cueEntryControl.updateSettings();
                            }

                            // Open output windows reread the new settings at once.
                            foreach (MatrixWindow matrixWindow in outputs)
                            {
                                if (matrixWindow != null)
                                {
                                    if (matrixWindow.output != null)
                                    {
                                        matrixWindow.output.updateSettings();
                                    }
                                }
                            }

                            // Records that settings were accepted, so the line count found below
                            // is applied too.
                            settingsChanged = true;
                        }

                        string beginOfTrackString = "--bot";
                        string endOfTrackString = "--eot";

                        // The busy indicator covers both the parsing loop and the queued UI
                        // additions.
                        busyIndicator.IsBusy = true;

                        string busyText = FindResource("MainWindow_CreateTitleList") as string;
                        busyIndicator.LoadingDescription = busyText;

                        // One offscreen rich text box converts every track. Each Load replaces the
                        // previous document.
                        SfRichTextBoxAdvExtension richTextBox = new SfRichTextBoxAdvExtension();
                        richTextBox.FontFamily = SettingsWindow.font;
                        richTextBox.FontSize = SettingsWindow.fontSize;
                        richTextBox.FontStyle = SettingsWindow.fontStyle;
                        richTextBox.FontWeight = SettingsWindow.fontWeight;

                        // Entries are first collected in cueTemp, without touching the UI, and
                        // later moved into the real cue through dispatcher callbacks.
                        Cue cueTemp = new Cue();
                        int maxLines = 0;

                        // Tracks are read while the next line is --bot. Any other line, including
                        // end of file, ends the import.
                        while (reader.ReadLine() == beginOfTrackString)
                        {
                            string line;

                            StringBuilder stringBuilder = new StringBuilder();
                            int lineCount = 0;
                            // Collects text lines until --eot or end of file. lineCount is the
                            // number of text lines, which feeds the line count setting.
                            while ((line = reader.ReadLine()) != endOfTrackString && line != null)
                            {
                                stringBuilder.AppendLine(line);
                                ++lineCount;
                            }

                            if (lineCount > maxLines)
                            {
                                maxLines = lineCount;
                            }

                            string label = reader.ReadLine();

                            string transitionTime = reader.ReadLine();
                            string transitionDirection = reader.ReadLine();

                            // The fourth line after the text is skipped without being used.
                            reader.ReadLine();

							CueEntryText cueEntryText = new CueEntryText();

							cueEntryText.label = label;
                            // The time is parsed with the current culture, as the speed line is.
                            cueEntryText.transitionTime = double.Parse( transitionTime );
                            cueEntryText.transition = transitionDirection == "V" ? Transition.V : Transition.X;

                            // Formatting here is set on the document-wide ParagraphFormat and
                            // CharacterFormat, not per span as in the 1.0 conversion in open.
                            richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes(stringBuilder.ToString())), FormatType.Text);

                            richTextBox.Document.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                            richTextBox.Document.ParagraphFormat.BeforeSpacing = 0.0;
                            richTextBox.Document.ParagraphFormat.AfterSpacing = 0.0;

                            richTextBox.Document.CharacterFormat.FontFamily = SettingsWindow.font;
                            richTextBox.Document.CharacterFormat.FontSize = SettingsWindow.fontSize;
                            richTextBox.Document.CharacterFormat.FontColor = SettingsWindow.textColor;
                            richTextBox.Document.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                            richTextBox.Document.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;

                            Stream stream = new MemoryStream();
                            richTextBox.Save(stream, FormatType.Xaml);
                            stream.Position = 0;

                            using (StreamReader reader1 = new StreamReader(stream))
                            {
                                cueEntryText.text1 = reader1.ReadToEnd();
                            }

                            // The second language starts as the empty XAML built at construction.
                            cueEntryText.text2 = emptyXAML;

                            string label1 = cueEntryText.label;

                            // The label is saved and restored around Add, as in open, so the
                            // file's label survives.
                            cueTemp.Add(cueEntryText);

                            cueEntryText.label = label1;
                        }

                        // The longest track decides the line count, clamped to 1 through 5, and it
                        // is applied only if the settings were accepted. Example: tracks of 2, 4
                        // and 7 lines give 7, which is clamped to 5.
                        if ( maxLines < 1 )
                        {
                            maxLines = 1;
                        }
                        else if ( maxLines > 5 )
                        {
                            maxLines = 5;
                        }

                        if ( settingsChanged )
                        {
                            SettingsWindow.lines = maxLines;
                        }

                        int cueCount = cueTemp.Count;
                        int currentCount = 0;
                        
                        foreach (CueEntry cueEntry in cueTemp)
                        {
                            // localCount is a new variable on each iteration, so each queued
                            // callback reports its own position.
                            int localCount = ++currentCount;
							CueEntryText cueEntryText = ( CueEntryText ) cueEntry;

							Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                                string label1 = cueEntryText.label;

                                // cueEntry and cueEntryText are the same object. The label is
                                // saved and restored around this Add into the real cue as well.
                                cue.Add(cueEntry);

                                cueEntryText.label = label1;

                                CueEntryControlText cueEntryControlText = new CueEntryControlText(cueEntryText);
                                cueEntryControlText.Loaded += delegate( object sender, RoutedEventArgs args )
                                {
                                    if (cueEntryControlText.language1RichTextBox != null) cueEntryControlText.language1RichTextBox.IsReadOnly = !editing;
                                    if (cueEntryControlText.language2RichTextBox != null) cueEntryControlText.language2RichTextBox.IsReadOnly = !editing;
                                };
                                cueEntryControlText.adjustDisplay( _displayProperties );

                                cueEntryControls.Add(cueEntryControlText);

                                busyIndicator.LoadingDescription = busyText + "\n(" + localCount + "/" + cueCount + ")";
                                busyIndicator.ProgressValue = ((double)localCount / cueCount) * 100;
                            }));
                        }

                        // Queued last, so it runs after every entry: it selects the first entry,
                        // collects garbage and hides the busy indicator.
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                            if (cueEntryListBox.SelectedIndex < 0)
                            {
                                cueEntryListBox.SelectedIndex = 0;
                            }

                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();

                            busyIndicator.IsBusy = false;
                        }));
                    }

                    // Runs before the queued callbacks, while the list box still holds no entries.
                    // The final callback selects the first entry later.
                    cueEntryListBox.SelectedIndex = 0;
                }
                catch (Exception)
                {
                    busyIndicator.IsBusy = false;
                    // Failures show the generic load error. Entries already queued are still
                    // added.
                    System.Windows.MessageBox.Show(FindResource("MessageBox_ErrorMsg1") as string, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            save();
        }

        private void saveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            save();
        }

        /// <summary>
        /// Marks unsaved changes by appending one asterisk to the title. Repeated calls add no
        /// more.
        /// </summary>
        public void enterUnsavedState()
        {
            if ( !Title.EndsWith( "*" ) )
            {
                Title += "*";
            }
        }

        /// <summary>
        /// Removes one trailing asterisk if present, leaving the rest of the title unchanged.
        /// </summary>
        private void enterSavedState()
        {
            if ( Title.EndsWith( "*" ) )
            {
                Title = Title.Substring( 0, Title.Length - 1 );
            }
        }

        /// <summary>
        /// Saves over openFilePath when the track has a path, otherwise asks for one. Exceptions on
        /// the first path are not caught here and reach dispatcherUnhandledException.
        /// </summary>
        private void save()
        {
            if ( openFilePath != null )
            {
                // The stream is handed to save(Stream), whose BinaryWriter disposes it when
                // writing ends.
                save( new FileStream( openFilePath, FileMode.Open ) );

                enterSavedState();
            }
            else
            {
                // Without a path, Save behaves like Save As.
                saveAs();
            }
        }

        public void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            saveAs();
        }

        private void saveAsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            saveAs();
        }

        /// <summary>
        /// Writes the track to a chosen path, then records that path as openFilePath so later saves
        /// go there without a dialog. The title is rebuilt without an asterisk.
        /// </summary>
        private void saveAs()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = SettingsWindow.lastSaveFolder;
            dlg.Filter = "Supertitle Track file (*.stf)|*.stf";
            if ( dlg.ShowDialog() == true )
            {
                SettingsWindow.lastSaveFolder = System.IO.Path.GetDirectoryName(dlg.FileName);

                try
                {
                    // The dialog's stream is handed to save(Stream), which disposes it.
                    save( dlg.OpenFile() );

                    openFilePath = dlg.FileName;

                    App app = ( (App) Application.Current );
                    Title = "Supertitle " + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision + " " + (app.authenticated ? FindResource("MainWindow_Authenticated") as string : FindResource("MainWindow_NotAuthenticated") as string) + " | " + (FindResource("MainWindow_OpenTrack") as string) + openFilePath;
                }
                catch (Exception e1)
                {
                    // A failed write shows the exception's own message, and openFilePath keeps its
                    // previous value.
                    System.Windows.MessageBox.Show( e1.Message, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the .stf layout that open reads: version header, general settings, DMX channels,
        /// display layout, labelLocked, then the entry count and each entry's common fields
        /// followed by its type data. Any change of order or type here must be mirrored in open.
        /// saveGeneralSettings and saveDisplaySettings write the same sequences for their parts.
        /// </summary>
        private void save(Stream stream)
        {
            using (BinaryWriter writer = new BinaryWriter( stream ))
            {
                // The header string starts with App.versionHeader, which is how open tells current
                // files apart from those that begin with a font name.
                writer.Write( App.versionHeader + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision);
                writer.Write(SettingsWindow.font.ToString());
                // fontSize comes before the three 1.2 fields, which open reads only for version
                // 1.2 or newer.
                writer.Write(SettingsWindow.fontSize);
                writer.Write(SettingsWindow.pageSpacingTop);
                writer.Write(SettingsWindow.lineSpacing);
                writer.Write(SettingsWindow.defaultLanguageIndex);
                writer.Write(SettingsWindow.fontWeight == FontWeights.Bold);
                writer.Write(SettingsWindow.fontStyle == FontStyles.Italic);
                // Enums are written as single bytes, so their numeric values must fit in a byte
                // and stay stable for open's casts.
                writer.Write((byte)SettingsWindow.textAlignment);
                writer.Write(SettingsWindow.textColor.R);
                writer.Write(SettingsWindow.textColor.G);
                writer.Write(SettingsWindow.textColor.B);
                writer.Write((byte)SettingsWindow.defaultTransition);
                writer.Write(SettingsWindow.defaultTransitionTime);
                writer.Write(SettingsWindow.defaultBrightness);
                writer.Write(SettingsWindow.lines);
                writer.Write(SettingsWindow.passwordRequired);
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
                // The start channel is always written. open reads it only for files from 1.1.1G
                // on, which includes every file carrying this header.
                writer.Write(SettingsWindow.dmxStartChannel);
                writer.Write(DisplayWindow.elementDimension);
                writer.Write(DisplayWindow.display);
                writer.Write(DisplayWindow.displayMatrices.Count);
                // Each matrix is written with its size, language layout and flags, then a
                // count-prefixed list of placements.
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
                writer.Write(SettingsWindow.labelLocked);
                // The count comes first, so open knows how many entries to read.
                writer.Write(cue.Count);
                foreach (CueEntry cueEntry in cue)
                {
                    writer.Write((byte)cueEntry.type);
                    writer.Write(cueEntry.label);
                    writer.Write(cueEntry.index);
                    writer.Write((byte)cueEntry.transition);
                    writer.Write(cueEntry.brightness);
                    writer.Write(cueEntry.transitionTime);
                    // isCustomLocked is always written, and open reads it only when the file's
                    // version is 1.2.1 or later.
                    writer.Write(cueEntry.isCustomLocked);

                    // An entry of any other type gets only the common fields.
                    switch (cueEntry.type)
                    {
                        case CueEntryType.TEXT:
                            CueEntryText cueEntryText = (CueEntryText)cueEntry;
                            writer.Write(cueEntryText.text1);
                            writer.Write(cueEntryText.text2);
                            break;

                        case CueEntryType.VIDEO:
                            CueEntryVideo cueEntryVideo = (CueEntryVideo)cueEntry;
                            writer.Write(cueEntryVideo.source);
                            writer.Write((byte)cueEntryVideo.stretch);
                            break;

                        case CueEntryType.IMAGE:
                            CueEntryImage cueEntryImage = (CueEntryImage)cueEntry;
                            writer.Write(cueEntryImage.source);
                            writer.Write((byte)cueEntryImage.stretch);
                            break;
                    }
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
        /// Exports each language to its own text file through two save dialogs in turn, and
        /// cancelling the first still shows the second. Each text entry is turned from XAML into
        /// plain text with an offscreen rich text box and padded with blank lines up to
        /// SettingsWindow.lines. Non-text entries are skipped.
        /// </summary>
        private void exportText()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = SettingsWindow.lastSaveFolder;
            dlg.Filter = "Text file (*.txt)|*.txt";
            // The dialog titles come from resources and tell the two files apart.
            dlg.Title = FindResource("MainWindow_SaveFirstAsWordDoc") as string;
            if ( dlg.ShowDialog() == true )
            {
                SettingsWindow.lastSaveFolder = System.IO.Path.GetDirectoryName(dlg.FileName);

                try
                {
                    using (StreamWriter writer = new StreamWriter(dlg.OpenFile()))
                    {
                        // One offscreen rich text box is reused for every entry in this export.
                        SfRichTextBoxAdvExtension richTextBox = new SfRichTextBoxAdvExtension();
                        richTextBox.FontFamily = SettingsWindow.font;
                        richTextBox.FontSize = SettingsWindow.fontSize;
                        richTextBox.FontStyle = SettingsWindow.fontStyle;
                        richTextBox.FontWeight = SettingsWindow.fontWeight;

                        foreach (CueEntry cueEntry in cue)
                        {
                            if (cueEntry is CueEntryText)
                            {
                                CueEntryText cueEntryText = (CueEntryText)cueEntry;

                                MemoryStream memoryStream = new MemoryStream();

                                // Loading with FormatType.Xaml and saving with FormatType.Text
                                // turns the stored XAML into plain text.
                                richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes(cueEntryText.text1)), FormatType.Xaml);
                                richTextBox.Save(memoryStream, FormatType.Text);

                                string text = Encoding.UTF8.GetString(memoryStream.ToArray());

                                // Lines are counted by splitting on Environment.NewLine. With
                                // lines set to 4 and text that splits into 2 parts, two empty
                                // lines follow it. Text longer than the setting is written in
                                // full.
                                int lineCount = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length;

                                writer.WriteLine(text);

                                for (int i = lineCount; i < SettingsWindow.lines; ++i)
                                {
                                    writer.WriteLine();
                                }
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    // A failure shows the exception message, and the second dialog still follows.
                    System.Windows.MessageBox.Show(e1.Message, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Second dialog: the same export for the second language, text2.
            dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = SettingsWindow.lastSaveFolder;
            dlg.Filter = "Text file (*.txt)|*.txt";
            dlg.Title = FindResource("MainWindow_SaveSecondAsWordDoc") as string;
            if ( dlg.ShowDialog() == true )
            {
                SettingsWindow.lastSaveFolder = System.IO.Path.GetDirectoryName(dlg.FileName);

                try
                {
                    using (StreamWriter writer = new StreamWriter(dlg.OpenFile()))
                    {
                        SfRichTextBoxAdvExtension richTextBox = new SfRichTextBoxAdvExtension();
                        richTextBox.FontFamily = SettingsWindow.font;
                        richTextBox.FontSize = SettingsWindow.fontSize;
                        richTextBox.FontStyle = SettingsWindow.fontStyle;
                        richTextBox.FontWeight = SettingsWindow.fontWeight;

                        foreach (CueEntry cueEntry in cue)
                        {
                            if (cueEntry is CueEntryText)
                            {
                                CueEntryText cueEntryText = (CueEntryText)cueEntry;

                                MemoryStream memoryStream = new MemoryStream();

                                richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes(cueEntryText.text2)), FormatType.Xaml);
                                richTextBox.Save(memoryStream, FormatType.Text);

                                string text = Encoding.UTF8.GetString(memoryStream.ToArray());

                                int lineCount = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length;

                                writer.WriteLine(text);

                                for (int i = lineCount; i < SettingsWindow.lines; ++i)
                                {
                                    writer.WriteLine();
                                }
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    System.Windows.MessageBox.Show(e1.Message, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void ExportWord_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            exportWord();
        }

        private void exportWordMenuItem_Click(object sender, RoutedEventArgs e)
        {
            exportWord();
        }

        /// <summary>
        /// Exports each language to its own .docx file, again through two dialogs in turn. Each
        /// text entry becomes one paragraph whose single run holds exactly SettingsWindow.lines
        /// lines separated by breaks: missing lines are empty and extra lines are dropped. Example:
        /// lines set to 2 and text A, B, C gives A, break, B.
        /// </summary>
        private void exportWord()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = SettingsWindow.lastSaveFolder;
            dlg.Filter = "Microsoft Word XML (*.docx)|*.docx";
            dlg.Title = FindResource("MainWindow_SaveFirstAsWordDoc") as string;
            if ( dlg.ShowDialog() == true )
            {
                SettingsWindow.lastSaveFolder = System.IO.Path.GetDirectoryName(dlg.FileName);

                try
                {
                    using (Stream stream = dlg.OpenFile())
                    {
                        // WordprocessingDocument from the Open XML SDK writes the package into the
                        // dialog's stream.
                        using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                        {
                            MainDocumentPart mainDocumentPart = wordprocessingDocument.AddMainDocumentPart();

                            List<Word.Paragraph> paragraphs = new List<Word.Paragraph>();

                            SfRichTextBoxAdvExtension richTextBox = new SfRichTextBoxAdvExtension();
                            richTextBox.FontFamily = SettingsWindow.font;
                            richTextBox.FontSize = SettingsWindow.fontSize;
                            richTextBox.FontStyle = SettingsWindow.fontStyle;
                            richTextBox.FontWeight = SettingsWindow.fontWeight;

                            foreach (CueEntry cueEntry in cue)
                            {
                                if (cueEntry is CueEntryText)
                                {
                                    CueEntryText cueEntryText = (CueEntryText)cueEntry;

                                    List<OpenXmlElement> texts = new List<OpenXmlElement>();

                                    MemoryStream memoryStream = new MemoryStream();

                                    richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes(cueEntryText.text1)), FormatType.Xaml);
                                    richTextBox.Save(memoryStream, FormatType.Text);

                                    // The same XAML to plain text conversion as in exportText,
                                    // split into lines on Environment.NewLine.
                                    string[] textComponents = Encoding.UTF8.GetString(memoryStream.ToArray()).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                                    int lineCount = textComponents.Length;

                                    // The first line needs no break before it, so it is added
                                    // before the loop that starts at 1.
                                    texts.Add(new Word.Text(textComponents[0]));

                                    for (int i = 1; i < SettingsWindow.lines; ++i)
                                    {
                                        // Lines past the end of the text become empty Text
                                        // elements, so each entry has the same height.
                                        string text = i < lineCount ? textComponents[i] : "";

                                        texts.Add(new Word.Break());
                                        texts.Add(new Word.Text(text));
                                    }

                                    Word.RunFonts runFont = new Word.RunFonts() { Ascii = SettingsWindow.font.ToString() };
                                    // Word font sizes are in half-points, so a font size of 24 is
                                    // written as 48.
                                    Word.FontSize fontSize = new Word.FontSize() { Val = (SettingsWindow.fontSize * 2).ToString() };

                                    Word.Run run = new Word.Run(texts);

                                    if (SettingsWindow.fontWeight == FontWeights.Bold)
                                    {
                                        // Bold and italic are appended as run children, while font
                                        // and size go into the RunProperties set below.
                                        run.Append(new Word.Bold());
                                    }

                                    if (SettingsWindow.fontStyle == FontStyles.Italic)
                                    {
                                        run.Append(new Word.Italic());
                                    }

                                    run.RunProperties = new Word.RunProperties(runFont, fontSize);

                                    // Justify or any other alignment leaves justification null.
                                    Word.Justification justification = null;
                                    switch (SettingsWindow.textAlignment)
                                    {
                                        case System.Windows.TextAlignment.Left:
                                            justification = new Word.Justification() { Val = Word.JustificationValues.Left };
                                            break;
                                        case System.Windows.TextAlignment.Center:
                                            justification = new Word.Justification() { Val = Word.JustificationValues.Center };
                                            break;
                                        case System.Windows.TextAlignment.Right:
                                            justification = new Word.Justification() { Val = Word.JustificationValues.Right };
                                            break;
                                    }

                                    // WordWrap false is added to every paragraph's properties.
                                    Word.WordWrap wordWrap = new Word.WordWrap() { Val = false };

                                    // Spacing is in twentieths of a point: 120 means 6 points
                                    // before and after each entry.
                                    Word.SpacingBetweenLines spacingBetweenLines = new Word.SpacingBetweenLines() { Before = "120", After = "120" };

                                    Word.Paragraph paragraph = new Word.Paragraph(run);

                                    paragraph.ParagraphProperties = new Word.ParagraphProperties(justification, wordWrap, spacingBetweenLines);

                                    paragraphs.Add(paragraph);
                                }
                            }

                            // All paragraphs go into one body, in cue order.
                            mainDocumentPart.Document = new Word.Document(new Word.Body(paragraphs));

                            mainDocumentPart.Document.Save();

                            wordprocessingDocument.Close();
                            stream.Close();
                        }
                    }
                }
                catch (Exception e1)
                {
                    System.Windows.MessageBox.Show(e1.Message, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // The second dialog repeats the export for text2.
            dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = SettingsWindow.lastSaveFolder;
            dlg.Filter = "Microsoft Word XML (*.docx)|*.docx";
            dlg.Title = FindResource("MainWindow_SaveSecondAsWordDoc") as string;
            if ( dlg.ShowDialog() == true )
            {
                SettingsWindow.lastSaveFolder = System.IO.Path.GetDirectoryName(dlg.FileName);

                try
                {
                    using (Stream stream = dlg.OpenFile())
                    {
                        using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                        {
                            MainDocumentPart mainDocumentPart = wordprocessingDocument.AddMainDocumentPart();

                            List<Word.Paragraph> paragraphs = new List<Word.Paragraph>();

                            SfRichTextBoxAdvExtension richTextBox = new SfRichTextBoxAdvExtension();
                            richTextBox.FontFamily = SettingsWindow.font;
                            richTextBox.FontSize = SettingsWindow.fontSize;
                            richTextBox.FontStyle = SettingsWindow.fontStyle;
                            richTextBox.FontWeight = SettingsWindow.fontWeight;

                            foreach (CueEntry cueEntry in cue)
                            {
                                if (cueEntry is CueEntryText)
                                {
                                    CueEntryText cueEntryText = (CueEntryText)cueEntry;

                                    List<OpenXmlElement> texts = new List<OpenXmlElement>();

                                    MemoryStream memoryStream = new MemoryStream();

                                    richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes(cueEntryText.text2)), FormatType.Xaml);
                                    richTextBox.Save(memoryStream, FormatType.Text);

                                    string[] textComponents = Encoding.UTF8.GetString(memoryStream.ToArray()).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                                    int lineCount = textComponents.Length;

                                    texts.Add(new Word.Text(textComponents[0]));

                                    for (int i = 1; i < SettingsWindow.lines; ++i)
                                    {
                                        string text = i < lineCount ? textComponents[i] : "";

                                        texts.Add(new Word.Break());
                                        texts.Add(new Word.Text(text));
                                    }

                                    Word.RunFonts runFont = new Word.RunFonts() { Ascii = SettingsWindow.font.ToString() };
                                    Word.FontSize fontSize = new Word.FontSize() { Val = (SettingsWindow.fontSize * 2).ToString() };

                                    Word.Run run = new Word.Run(texts);

                                    if (SettingsWindow.fontWeight == FontWeights.Bold)
                                    {
                                        run.Append(new Word.Bold());
                                    }

                                    if (SettingsWindow.fontStyle == FontStyles.Italic)
                                    {
                                        run.Append(new Word.Italic());
                                    }

                                    run.RunProperties = new Word.RunProperties(runFont, fontSize);

                                    Word.Justification justification = null;
                                    switch (SettingsWindow.textAlignment)
                                    {
                                        case System.Windows.TextAlignment.Left:
                                            justification = new Word.Justification() { Val = Word.JustificationValues.Left };
                                            break;
                                        case System.Windows.TextAlignment.Center:
                                            justification = new Word.Justification() { Val = Word.JustificationValues.Center };
                                            break;
                                        case System.Windows.TextAlignment.Right:
                                            justification = new Word.Justification() { Val = Word.JustificationValues.Right };
                                            break;
                                    }

                                    Word.WordWrap wordWrap = new Word.WordWrap() { Val = false };

                                    Word.SpacingBetweenLines spacingBetweenLines = new Word.SpacingBetweenLines() { Before = "120", After = "120" };

                                    Word.Paragraph paragraph = new Word.Paragraph(run);

                                    paragraph.ParagraphProperties = new Word.ParagraphProperties(justification, wordWrap, spacingBetweenLines);

                                    paragraphs.Add(paragraph);
                                }
                            }

                            mainDocumentPart.Document = new Word.Document(new Word.Body(paragraphs));

                            mainDocumentPart.Document.Save();

                            wordprocessingDocument.Close();
                            stream.Close();
                        }
                    }
                }
                catch (Exception e1)
                {
                    System.Windows.MessageBox.Show( e1.Message, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void ExportWordPrint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            exportWordPrint();
        }

        private void exportWordPrintMenuItem_Click(object sender, RoutedEventArgs e)
        {
            exportWordPrint();
        }

        /// <summary>
        /// Builds a landscape print sheet with one three-column table per text entry, holding the
        /// label and both languages. Each language is padded or cut to SettingsWindow.lines lines
        /// as in exportWord, but at a fixed size of 9 points.
        /// </summary>
        private void exportWordPrint()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = SettingsWindow.lastSaveFolder;
            dlg.Filter = "Microsoft Word XML (*.docx)|*.docx";
            dlg.Title = FindResource("MainWindow_SaveAsWordPrint") as string;
            if ( dlg.ShowDialog() == true )
            {
                SettingsWindow.lastSaveFolder = System.IO.Path.GetDirectoryName(dlg.FileName);

                try
                {
                    using (Stream stream = dlg.OpenFile())
                    {
                        using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                        {
                            MainDocumentPart mainDocumentPart = wordprocessingDocument.AddMainDocumentPart();

                            // The body is attached to the document at once, so section properties
                            // and tables are added to the live document.
                            Word.Body body = new Word.Body();
                            mainDocumentPart.Document = new Word.Document(body);

                            body.RemoveChild(body.FirstChild);

                            // Define page sizes and margins
                            body.AppendChild(new Word.SectionProperties(
                                new Word.PageSize() { Width = 16839, Height = 11907, Orient = Word.PageOrientationValues.Landscape },
                                new Word.PageMargin() { Top = 1440, Right = 1440, Bottom = 1440, Left = 1440, Header = 720U, Footer = 720U, Gutter = 0U },
                                new Word.Columns() { Space = "720" },
                                new Word.DocGrid() { LinePitch = 360 }
                            ));

                            List<Word.Paragraph> paragraphs = new List<Word.Paragraph>();

                            foreach (CueEntry cueEntry in cue)
                            {
                                if (cueEntry is CueEntryText)
                                {
                                    // Each entry gets its own one-row table, so entries print as
                                    // separate dashed boxes. Width 5000 of type Pct means the full
                                    // text width, measured in fiftieths of a percent.
                                    Word.Table table = new Word.Table();

                                    table.AppendChild(new Word.TableProperties(
                                        new Word.TableWidth() { Type = Word.TableWidthUnitValues.Pct, Width = "5000" },
                                        new Word.TableBorders(
                                            new Word.TopBorder() { Val = Word.BorderValues.Dashed, Size = 1U },
                                            new Word.BottomBorder() { Val = Word.BorderValues.Dashed, Size = 1U },
                                            new Word.LeftBorder() { Val = Word.BorderValues.Dashed, Size = 1U },
                                            new Word.RightBorder() { Val = Word.BorderValues.Dashed, Size = 1U },
                                            new Word.InsideHorizontalBorder() { Val = Word.BorderValues.Dashed, Size = 1U },
                                            new Word.InsideVerticalBorder() { Val = Word.BorderValues.Dashed, Size = 1U }
                                        )
                                    ));

                                    // Grid widths give the label column half the width of each
                                    // language column.
                                    table.AppendChild(new Word.TableGrid(
                                        new Word.GridColumn() { Width = "1000" },
                                        new Word.GridColumn() { Width = "2000" },
                                        new Word.GridColumn() { Width = "2000" }
                                    ));

                                    CueEntryText cueEntryText = (CueEntryText)cueEntry;

                                    Word.TableRow tr = new Word.TableRow();

                                    // First column: the label
                                    Word.TableCell c1 = new Word.TableCell(
                                        new Word.Paragraph(new Word.Run(new Word.FontSize() { Val = "30" }, new Word.Bold(), new Word.Text(cueEntryText.label)))
                                    );

                                    // A new offscreen rich text box per entry converts both
                                    // languages from XAML to plain text.
                                    SfRichTextBoxAdvExtension richTextBox = new SfRichTextBoxAdvExtension();
                                    richTextBox.FontFamily = SettingsWindow.font;
                                    richTextBox.FontSize = SettingsWindow.fontSize;
                                    richTextBox.FontStyle = SettingsWindow.fontStyle;
                                    richTextBox.FontWeight = SettingsWindow.fontWeight;

                                    Word.Paragraph p = new Word.Paragraph();

                                    List<OpenXmlElement> texts = new List<OpenXmlElement>();

                                    MemoryStream memoryStream = new MemoryStream();

                                    richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes(cueEntryText.text1)), FormatType.Xaml);
                                    richTextBox.Save(memoryStream, FormatType.Text);

                                    string[] textComponents = Encoding.UTF8.GetString(memoryStream.ToArray()).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                                    int lineCount = textComponents.Length;

                                    // The first language's lines are built as in exportWord.
                                    texts.Add(new Word.Text(textComponents[0]));

                                    for (int i = 1; i < SettingsWindow.lines; ++i)
                                    {
                                        string text = i < lineCount ? textComponents[i] : "";

                                        texts.Add(new Word.Break());
                                        texts.Add(new Word.Text(text));
                                    }

                                    Word.RunFonts runFont = new Word.RunFonts() { Ascii = SettingsWindow.font.ToString() };
                                    // Size 18 in half-points is 9 points, whatever
                                    // SettingsWindow.fontSize is. The label cell uses 30, or 15
                                    // points.
                                    Word.FontSize fontSize = new Word.FontSize() { Val = "18" };

                                    Word.Run run = new Word.Run(texts);

                                    if (SettingsWindow.fontWeight == FontWeights.Bold)
                                    {
                                        run.Append(new Word.Bold());
                                    }

                                    if (SettingsWindow.fontStyle == FontStyles.Italic)
                                    {
                                        run.Append(new Word.Italic());
                                    }

                                    run.RunProperties = new Word.RunProperties(runFont, fontSize);

                                    Word.Justification j = null;
                                    switch (SettingsWindow.textAlignment)
                                    {
                                        case System.Windows.TextAlignment.Left:
                                            j = new Word.Justification() { Val = Word.JustificationValues.Left };
                                            break;
                                        case System.Windows.TextAlignment.Center:
                                            j = new Word.Justification() { Val = Word.JustificationValues.Center };
                                            break;
                                        case System.Windows.TextAlignment.Right:
                                            j = new Word.Justification() { Val = Word.JustificationValues.Right };
                                            break;
                                    }

                                    Word.WordWrap wordWrap = new Word.WordWrap() { Val = false };

                                    Word.SpacingBetweenLines spacingBetweenLines = new Word.SpacingBetweenLines() { Before = "120", After = "120" };

                                    // Paragraph properties are set before the run is appended.
                                    p.ParagraphProperties = new Word.ParagraphProperties(j, wordWrap, spacingBetweenLines);
                                    p.Append(run);

                                    Word.Paragraph p1 = new Word.Paragraph();

                                    texts = new List<OpenXmlElement>();

                                    memoryStream = new MemoryStream();

                                    richTextBox.Load(new MemoryStream(Encoding.UTF8.GetBytes(cueEntryText.text2)), FormatType.Xaml);
                                    richTextBox.Save(memoryStream, FormatType.Text);

                                    // The second language is converted with the same rich text
                                    // box, reloaded with text2.
                                    string[] textComponents1 = Encoding.UTF8.GetString(memoryStream.ToArray()).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                                    int lineCount1 = textComponents1.Length;

                                    texts.Add(new Word.Text(textComponents1[0]));

                                    for (int i = 1; i < SettingsWindow.lines; ++i)
                                    {
                                        string text = i < lineCount1 ? textComponents1[i] : "";

                                        texts.Add(new Word.Break());
                                        texts.Add(new Word.Text(text));
                                    }

                                    Word.RunFonts runFont1 = new Word.RunFonts() { Ascii = SettingsWindow.font.ToString() };
                                    Word.FontSize fontSize1 = new Word.FontSize() { Val = "18" };

                                    Word.Run run1 = new Word.Run(texts);

                                    if (SettingsWindow.fontWeight == FontWeights.Bold)
                                    {
                                        run1.Append(new Word.Bold());
                                    }

                                    if (SettingsWindow.fontStyle == FontStyles.Italic)
                                    {
                                        run1.Append(new Word.Italic());
                                    }

                                    run1.RunProperties = new Word.RunProperties(runFont1, fontSize1);

                                    Word.Justification j1 = null;
                                    switch (SettingsWindow.textAlignment)
                                    {
                                        case System.Windows.TextAlignment.Left:
                                            j1 = new Word.Justification() { Val = Word.JustificationValues.Left };
                                            break;
                                        case System.Windows.TextAlignment.Center:
                                            j1 = new Word.Justification() { Val = Word.JustificationValues.Center };
                                            break;
                                        case System.Windows.TextAlignment.Right:
                                            j1 = new Word.Justification() { Val = Word.JustificationValues.Right };
                                            break;
                                    }

                                    Word.WordWrap wordWrap1 = new Word.WordWrap() { Val = false };

                                    Word.SpacingBetweenLines spacingBetweenLines1 = new Word.SpacingBetweenLines() { Before = "120", After = "120" };

                                    p1.ParagraphProperties = new Word.ParagraphProperties(j1, wordWrap1, spacingBetweenLines1);
                                    p1.Append(run1);

                                    // Second column: first language
                                    Word.TableCell c2 = new Word.TableCell(p);

                                    // Third column: second language
                                    Word.TableCell c3 = new Word.TableCell(p1);

                                    // Columns in order: label, first language, second language.
                                    tr.Append(c1, c2, c3);

                                    // Add the row to the table
                                    table.AppendChild(tr);

                                    // Append the table to the document's body
                                    body.AppendChild(table);
                                }
                            }

                            // Saves the document part into the package before it is closed.
                            mainDocumentPart.Document.Save();

                            // Close the document
                            wordprocessingDocument.Close();
                            stream.Close();
                        }
                    }
                }
                catch (Exception e1)
                {
                    System.Windows.MessageBox.Show(e1.Message, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opens SettingsWindow as a dialog, after a password check when
        /// SettingsWindow.passwordRequired is set. The prompt repeats until the input matches or is
        /// cancelled, and restart means it was cancelled. Output windows lose Topmost while the
        /// dialog is open. On OK, controls and outputs reread the settings; on cancel, outputs
        /// become topmost again.
        /// </summary>
        private void settingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Dialogs open at the mouse position, converted to screen coordinates by adding the
            // window's Left and Top.
            Point mousePosition = Mouse.GetPosition(this);
            bool restart = false;

            if (SettingsWindow.passwordRequired)
            {
                bool correct = false;

                while (!correct && !restart)
                {
                    PasswordInput passwordInput = new PasswordInput();
                    passwordInput.Owner = Window.GetWindow(this);
                    passwordInput.Left = this.Left + mousePosition.X;
                    passwordInput.Top = this.Top + mousePosition.Y;

                    bool? result = passwordInput.ShowDialog();

                    if (result != true)
                    {
                        restart = true;
                    }

                    if (!restart)
                    {
                        // The input is passed through Encryption.encrypt with a fixed key and
                        // compared with the stored passwordString, so the stored value must be in
                        // that same encrypted form.
                        correct = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                    }
                }
            }

            if (!restart)
            {
                foreach (MatrixWindow matrixWindow in outputs)
                {
                    if (matrixWindow != null)
                    {
                        if (matrixWindow.output != null)
                        {
                            // Clearing Topmost lets the dialog appear above the full-screen output
                            // windows.
                            matrixWindow.output.Topmost = false;
                        }
                    }
                }

                SettingsWindow settingsWindow = new SettingsWindow();
                settingsWindow.Owner = System.Windows.Window.GetWindow(this);
                settingsWindow.Left = this.Left + mousePosition.X;
                settingsWindow.Top = this.Top + mousePosition.Y;
                settingsWindow.hideLineOption();

                bool? result = settingsWindow.ShowDialog();
                if (result == true)
                {
                    // the layout has to be updated!!!
                    lockCheckBox.IsChecked = SettingsWindow.labelLocked;

                    // Every control reformats itself for the new settings.
                    foreach (CueEntryControl cueEntryControl in cueEntryControls)
                    {
                        cueEntryControl.updateSettings();
                    }

                    foreach (MatrixWindow matrixWindow in outputs)
                    {
                        if (matrixWindow != null)
                        {
                            if (matrixWindow.output != null)
                            {
                                // On OK, outputs reread the settings. Topmost is reset only in the
                                // cancel branch.
                                matrixWindow.output.updateSettings();
                            }
                        }
                    }
                }
                else
                {
                    foreach (MatrixWindow matrixWindow in outputs)
                    {
                        if (matrixWindow != null)
                        {
                            if (matrixWindow.output != null)
                            {
                                matrixWindow.output.Topmost = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same password and Topmost handling as settingsMenuItem_Click, but for DisplayWindow. On
        /// OK, setupOutputs rebuilds every output window from the new layout, and the new windows
        /// are topmost.
        /// </summary>
        private void displayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Point mousePosition = Mouse.GetPosition(this);
            bool restart = false;

            if (SettingsWindow.passwordRequired)
            {
                bool correct = false;

                while (!correct && !restart)
                {
                    PasswordInput passwordInput = new PasswordInput();
                    passwordInput.Owner = Window.GetWindow(this);
                    passwordInput.Left = this.Left + mousePosition.X;
                    passwordInput.Top = this.Top + mousePosition.Y;

                    bool? result = passwordInput.ShowDialog();

                    if (result != true)
                    {
                        restart = true;
                    }

                    if (!restart)
                    {
                        correct = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                    }
                }
            }

            if (!restart)
            {
                foreach (MatrixWindow matrixWindow in outputs)
                {
                    if (matrixWindow != null)
                    {
                        if (matrixWindow.output != null)
                        {
                            matrixWindow.output.Topmost = false;
                        }
                    }
                }

                DisplayWindow displayWindow = new DisplayWindow();
                displayWindow.Owner = System.Windows.Window.GetWindow(this);
                displayWindow.Left = this.Left + mousePosition.X;
                displayWindow.Top = this.Top + mousePosition.Y;

                bool? result = displayWindow.ShowDialog();
                if (result == true)
                {
                    setupOutputs();
                }
                else
                {
                    foreach (MatrixWindow matrixWindow in outputs)
                    {
                        if (matrixWindow != null)
                        {
                            if (matrixWindow.output != null)
                            {
                                matrixWindow.output.Topmost = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tears down every output window and view, then builds one OutputWindow for each display
        /// matrix that has placements, plus one borderless, topmost OutputView per placement on the
        /// configured screen. Matrices without placements get no windows. It also derives
        /// displayProperties from the matrices, which re-lays out every text control.
        /// </summary>
        private void setupOutputs()
        {
            foreach (MatrixWindow matrixWindow in outputs)
            {
                if (matrixWindow != null)
                {
                    foreach (OutputView outputView in matrixWindow.views)
                    {
                        // Each view and window gets preventClosing cleared before Close, as in
                        // Window_Closing.
                        outputView.preventClosing = false;
                        outputView.Close();
                    }

                    if (matrixWindow.output != null)
                    {
                        matrixWindow.output.preventClosing = false;
                        matrixWindow.output.Close();
                    }
                }
            }
            // The list is emptied after teardown, so it never holds closed windows.
            outputs.Clear();

            // Elements are square: one dimension serves as both width and height.
            int elementDimX = DisplayWindow.elementDimension;
            int elementDimY = DisplayWindow.elementDimension;

            DisplayProperties displayProperties = new DisplayProperties();

            foreach (DisplayWindow.DisplayMatrix displayMatrix in DisplayWindow.displayMatrices)
            {
                if (displayMatrix.placements.Count > 0)
                {
                    MatrixWindow matrixWindow = new MatrixWindow();

                    OutputWindow outputWindow = new OutputWindow(displayMatrix);
                    outputWindow.Topmost = true;

                    // A new window shows the current selection at once instead of waiting for the
                    // next selection change.
                    if (selectedCueEntry != null)
                    {
                        outputWindow.setContent(selectedCueEntry);
                    }
                    outputWindow.updateSettings();

                    System.Drawing.Rectangle screenSize = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    // The output window spans the whole matrix plus two tool-window caption
                    // heights. Example: element size 64 and a 4 by 2 matrix give 256 wide and 128
                    // plus twice the caption height tall. It opens at the top left of the primary
                    // screen.
                    outputWindow.Width = elementDimX * displayMatrix.dimensionX;
                    outputWindow.Height = elementDimY * displayMatrix.dimensionY + System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight * 2;
                    outputWindow.Top = screenSize.Top;
                    outputWindow.Left = screenSize.Left;
                    outputWindow.Show();

                    matrixWindow.output = outputWindow;

                    outputs.Add(matrixWindow);

                    // Size and layout come from a matrix seen while no language flag is set yet.
                    // Once some matrix has set a language, later matrices only add their language
                    // flags.
                    if (!displayProperties.language1 && !displayProperties.language2)
                    {
                        displayProperties.dimensionX = displayMatrix.dimensionX;
                        displayProperties.dimensionY = displayMatrix.dimensionY;
                        displayProperties.languageAlignment = displayMatrix.languageAlignment;

                        if (displayMatrix.language1 && displayMatrix.language2)
                        {
                            displayProperties.languagesCombined = true;
                        }
                    }

                    if (displayMatrix.language1)
                    {
                        displayProperties.language1 = true;
                    }

                    if (displayMatrix.language2)
                    {
                        displayProperties.language2 = true;
                    }

                    int display = DisplayWindow.display;
                    // The configured screen index is clamped to the last available screen; for
                    // example, display 3 with two screens becomes 1.
                    display = display < System.Windows.Forms.Screen.AllScreens.Length ? display : System.Windows.Forms.Screen.AllScreens.Length - 1;

                    // A negative index leaves the matrix without OutputViews.
                    if (display > -1)
                    {
                        foreach (DisplayWindow.ElementPlacement placement in displayMatrix.placements)
                        {
                            // Each view receives its matrix, its placement and the output window
                            // it belongs to.
                            OutputView outputView = new OutputView(displayMatrix, placement, outputWindow);
                            screenSize = System.Windows.Forms.Screen.AllScreens[display].WorkingArea;
                            outputView.Title = "Output View " + placement.ToString();
                            // Each view sits at its element's grid position times the element
                            // size, relative to the chosen screen's working area. Element (2, 1)
                            // with size 64 lands 128 right and 64 down.
                            outputView.Left = screenSize.Left + placement.element.x * elementDimX;
                            outputView.Top = screenSize.Top + placement.element.y * elementDimY;
                            outputView.Width = elementDimX;
                            outputView.Height = elementDimY;
                            outputView.WindowStyle = System.Windows.WindowStyle.None;
                            outputView.Topmost = true;
                            outputView.Show();

                            matrixWindow.views.Add(outputView);
                        }
                    }
                }

                // Assigned inside the loop, so displayProperties is published after each matrix,
                // and each time the text controls are re-laid out. With no matrices, the previous
                // properties stay.
                this.displayProperties = displayProperties;
            }

            // Focus returns to the main window after the outputs have been shown.
            this.Focus();
        }

        /// <summary>
        /// Writes just the general settings to an .stg file. The dialog starts in the program's own
        /// folder.
        /// </summary>
        private void saveGeneralMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            dlg.Filter = "Supertitle General Settings file (*.stg)|*.stg";
            if ( dlg.ShowDialog() == true )
            {
                try
                {
                    // The stream is handed to saveGeneralSettings, whose writer disposes it.
                    saveGeneralSettings( dlg.OpenFile() );
                }
                catch (Exception e1)
                {
                    System.Windows.MessageBox.Show( e1.Message, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Same field sequence as the general part of save(Stream), version header included, so
        /// loadGeneralSettings can apply the same version checks as open.
        /// </summary>
        private void saveGeneralSettings(Stream stream)
        {
            using (BinaryWriter writer = new BinaryWriter( stream ))
            {
                writer.Write( App.versionHeader + App.versionMajor + "." + App.versionMinor + "." + App.versionRevision);
                writer.Write(SettingsWindow.font.ToString());
                writer.Write(SettingsWindow.fontSize);
                writer.Write(SettingsWindow.pageSpacingTop);
                writer.Write(SettingsWindow.lineSpacing);
                writer.Write(SettingsWindow.defaultLanguageIndex);
                writer.Write(SettingsWindow.fontWeight == FontWeights.Bold);
                writer.Write(SettingsWindow.fontStyle == FontStyles.Italic);
                writer.Write((byte)SettingsWindow.textAlignment);
                writer.Write(SettingsWindow.textColor.R);
                writer.Write(SettingsWindow.textColor.G);
                writer.Write(SettingsWindow.textColor.B);
                writer.Write((byte)SettingsWindow.defaultTransition);
                writer.Write(SettingsWindow.defaultTransitionTime);
                writer.Write(SettingsWindow.defaultBrightness);
                writer.Write(SettingsWindow.lines);
                writer.Write(SettingsWindow.passwordRequired);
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
        /// Password check as in settingsMenuItem_Click, then a confirmation and a file choice.
        /// After confirming, the controls reformat even if the file dialog was cancelled or loading
        /// failed.
        /// </summary>
        private void loadGeneralMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Point mousePosition = Mouse.GetPosition(this);
            bool restart = false;

            if (SettingsWindow.passwordRequired)
            {
                bool correct = false;

                while (!correct && !restart)
                {
                    PasswordInput passwordInput = new PasswordInput();
                    passwordInput.Owner = Window.GetWindow(this);
                    passwordInput.Left = this.Left + mousePosition.X;
                    passwordInput.Top = this.Top + mousePosition.Y;

                    bool? result = passwordInput.ShowDialog();

                    if (result != true)
                    {
                        restart = true;
                    }

                    if (!restart)
                    {
                        correct = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                    }
                }
            }

            if ( !restart && System.Windows.MessageBox.Show(this, FindResource("MessageBox_OverwrideGeneralSettings") as string, FindResource("MessageBox_Confirmation") as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes )
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                dlg.Filter = "Supertitle General Settings file (*.stg)|*.stg";
                if ( dlg.ShowDialog() == true )
                {
                    try
                    {
                        loadGeneralSettings( dlg.OpenFile() );
                    }
                    catch (Exception)
                    {
                        // Any read failure shows the generic load error. Values assigned before
                        // the failure are kept only if loadGeneralSettings got that far, and it
                        // assigns nothing until every value has been read.
                        System.Windows.MessageBox.Show(FindResource("MessageBox_ErrorMsg1") as string, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                lockCheckBox.IsChecked = SettingsWindow.labelLocked;

                // Controls reformat, but output windows are not told about the new settings here.
                foreach (CueEntryControl cueEntryControl in cueEntryControls)
                {
                    cueEntryControl.updateSettings();
                }
            }
        }

        /// <summary>
        /// Reads a settings file written by saveGeneralSettings.
        /// </summary>
        private void loadGeneralSettings(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader( stream ))
            {
                string versionMajor = "1";
                string versionMinor = "0";
                string versionRevision = "0";

                FontFamily font = null;
                string fontName = reader.ReadString();
                // Same version detection as open: files without the header are read as 1.0.0, and
                // the font name then comes first.
                if ( fontName.StartsWith( App.versionHeader ) )
                {
                    string[] versionComponents = fontName.Substring( App.versionHeader.Length ).Split( '.' );
                    if ( versionComponents.Length > 0 )
                    {
                        versionMajor = versionComponents[0];

                        if ( versionComponents.Length > 1 )
                        {
                            versionMinor = versionComponents[1];

                            if ( versionComponents.Length > 2 )
                            {
                                versionRevision = versionComponents[2];
                            }
                        }
                    }

                    font = new FontFamily( reader.ReadString() );
                }
                else
                {
                    font = new FontFamily( fontName );
                }

                int fontSize = reader.ReadInt32();

                // Flags as in open. Settings files contain no entries, so the isCustomLocked flag
                // is not needed.
                int.TryParse( versionMajor, out int major );
                int.TryParse( versionMinor, out int minor );
                bool isAtLeast_1_2 = major > 1 || major == 1 && minor >= 2;
                bool hasStartChannel = isAtLeast_1_2 || ( major >= 1 && minor >= 1 && String.Compare( versionRevision, "1G", System.StringComparison.InvariantCultureIgnoreCase ) >= 0 );

                double pageSpacingTop;
                double lineSpacing;
                int defaultLanguageIndex;
                if ( isAtLeast_1_2 )
                {
                    pageSpacingTop = reader.ReadDouble();
                    lineSpacing = reader.ReadDouble();
                    defaultLanguageIndex = reader.ReadInt32();
                }
                else
                {
                    pageSpacingTop = 0.0;
                    lineSpacing = 1.0;
                    defaultLanguageIndex = 0;
                }

                FontWeight fontWeight = reader.ReadBoolean() ? FontWeights.Bold : FontWeights.Normal;
                FontStyle fontStyle = reader.ReadBoolean() ? FontStyles.Italic : FontStyles.Normal;
                System.Windows.TextAlignment textAlignment = (System.Windows.TextAlignment)reader.ReadByte();
                byte redValue = reader.ReadByte();
                byte greenValue = reader.ReadByte();
                byte blueValue = reader.ReadByte();
                Transition defaultTransition = (Transition)reader.ReadByte();
                double defaultTransitionTime = reader.ReadDouble();
                byte defaultBrightness = reader.ReadByte();
                int lines = reader.ReadInt32();
                bool passwordRequired = reader.ReadBoolean();
                string passwordString = reader.ReadString();
                int dmxBrightnessUniverse = reader.ReadInt32();
                int dmxBrightnessChannel = reader.ReadInt32();
                int dmxRGBUniverse = reader.ReadInt32();
                int dmxRedChannel = reader.ReadInt32();
                int dmxGreenChannel = reader.ReadInt32();
                int dmxBlueChannel = reader.ReadInt32();
                int dmxControlUniverse = reader.ReadInt32();
                int dmxPreviousChannel = reader.ReadInt32();
                int dmxNextChannel = reader.ReadInt32();
                // -1 marks an absent start channel, replaced by 0 below.
                int dmxStartChannel = hasStartChannel ? reader.ReadInt32() : -1;

                // Every value is applied without a further prompt, because the menu handler has
                // already asked.
                SettingsWindow.font = font;
                SettingsWindow.fontSize = fontSize;
                SettingsWindow.fontWeight = fontWeight;
                SettingsWindow.fontStyle = fontStyle;
                SettingsWindow.pageSpacingTop = pageSpacingTop;
                SettingsWindow.lineSpacing = lineSpacing;
                SettingsWindow.textAlignment = textAlignment;
                SettingsWindow.textColor = Color.FromRgb(redValue, greenValue, blueValue);
                SettingsWindow.defaultTransition = defaultTransition;
                SettingsWindow.defaultTransitionTime = defaultTransitionTime;
                SettingsWindow.defaultBrightness = defaultBrightness;
                SettingsWindow.lines = lines;
                SettingsWindow.defaultLanguageIndex = defaultLanguageIndex;
                SettingsWindow.passwordRequired = passwordRequired;
                SettingsWindow.passwordString = passwordString;
                SettingsWindow.dmxBrightnessUniverse = dmxBrightnessUniverse;
                SettingsWindow.dmxBrightnessChannel = dmxBrightnessChannel;
                SettingsWindow.dmxRGBUniverse = dmxRGBUniverse;
                SettingsWindow.dmxRedChannel = dmxRedChannel;
                SettingsWindow.dmxGreenChannel = dmxGreenChannel;
                SettingsWindow.dmxBlueChannel = dmxBlueChannel;
                SettingsWindow.dmxControlUniverse = dmxControlUniverse;
                SettingsWindow.dmxPreviousChannel = dmxPreviousChannel;
                SettingsWindow.dmxNextChannel = dmxNextChannel;

                if ( hasStartChannel )
                {
                    SettingsWindow.dmxStartChannel = dmxStartChannel;
                }
                else
                {
                    // 0 disables the start channel for files that predate it.
                    SettingsWindow.dmxStartChannel = 0;
                }
            }
        }

        /// <summary>
        /// Writes just the display layout to an .std file.
        /// </summary>
        private void saveDisplayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            dlg.Filter = "Supertitle Display Settings file (*.std)|*.std";
            if ( dlg.ShowDialog() == true )
            {
                try
                {
                    saveDisplaySettings( dlg.OpenFile() );
                }
                catch (Exception e1)
                {
                    System.Windows.MessageBox.Show( e1.Message, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Same sequence as the display part of save(Stream). There is no version header, and
        /// loadDisplaySettings reads the values without checks.
        /// </summary>
        private void saveDisplaySettings(Stream stream)
        {
            using (BinaryWriter writer = new BinaryWriter( stream ))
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
        /// Password, confirmation and file choice as for general settings. Loading replaces
        /// DisplayWindow's matrices and rebuilds the outputs.
        /// </summary>
        private void loadDisplayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Point mousePosition = Mouse.GetPosition(this);
            bool restart = false;

            if (SettingsWindow.passwordRequired)
            {
                bool correct = false;

                while (!correct && !restart)
                {
                    PasswordInput passwordInput = new PasswordInput();
                    passwordInput.Owner = Window.GetWindow(this);
                    passwordInput.Left = this.Left + mousePosition.X;
                    passwordInput.Top = this.Top + mousePosition.Y;

                    bool? result = passwordInput.ShowDialog();

                    if (result != true)
                    {
                        restart = true;
                    }

                    if (!restart)
                    {
                        correct = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                    }
                }
            }

            if ( !restart && System.Windows.MessageBox.Show(this, FindResource("MessageBox_OverwrideDisplaySettings") as string, FindResource("MessageBox_Confirmation") as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes )
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                dlg.Filter = "Supertitle Display Settings file (*.std)|*.std";
                if ( dlg.ShowDialog() == true )
                {
                    try
                    {
                        loadDisplaySettings( dlg.OpenFile() );
                    }
                    catch (Exception)
                    {
                        System.Windows.MessageBox.Show(FindResource("MessageBox_ErrorMsg1") as string, FindResource("MessageBox_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Values are applied to DisplayWindow as they are read, so a failure halfway leaves a
        /// partly filled matrix list, and the exception skips setupOutputs.
        /// </summary>
        private void loadDisplaySettings(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader( stream ))
            {
                DisplayWindow.elementDimension = reader.ReadInt32();
                DisplayWindow.display = reader.ReadInt32();
                // The old matrices are removed before the new count is read.
                DisplayWindow.displayMatrices.Clear();

                int displayMatrixCount = reader.ReadInt32();
                for (int i = 0; i < displayMatrixCount; ++i)
                {
                    DisplayWindow.DisplayMatrix displayMatrix = new DisplayWindow.DisplayMatrix();

                    displayMatrix.dimensionX = reader.ReadInt32();
                    displayMatrix.dimensionY = reader.ReadInt32();
                    displayMatrix.languageAlignment = (System.Windows.Controls.Orientation)reader.ReadByte();
                    displayMatrix.language1 = reader.ReadBoolean();
                    displayMatrix.language2 = reader.ReadBoolean();

                    int placementCount = reader.ReadInt32();
                    for (int j = 0; j < placementCount; ++j)
                    {
                        DisplayWindow.ElementPlacement placement = new DisplayWindow.ElementPlacement();

                        placement.x = reader.ReadInt32();
                        placement.y = reader.ReadInt32();
                        placement.element.x = reader.ReadInt32();
                        placement.element.y = reader.ReadInt32();

                        displayMatrix.placements.Add(placement);
                    }

                    DisplayWindow.displayMatrices.Add(displayMatrix);
                }
            }

            setupOutputs();

            // setupOutputs already gives new windows their content and settings; this pass repeats
            // both for each output.
            foreach (MatrixWindow matrixWindow in outputs)
            {
                if (matrixWindow != null)
                {
                    if (matrixWindow.output != null)
                    {
                        if (selectedCueEntry != null)
                        {
                            matrixWindow.output.setContent(selectedCueEntry);
                        }
                        matrixWindow.output.updateSettings();
                    }
                }
            }
        }

        /// <summary>
        /// Resets every entry's brightness to the default. The combo box is set to the default
        /// index, which writes the same value into the selected entry.
        /// </summary>
        private void resetBrightnessMenuItem_Click(object sender, RoutedEventArgs e)
        {
            foreach (CueEntryControl cueEntryControl in cueEntryControls)
            {
                cueEntryControl.cueEntry.brightness = SettingsWindow.defaultBrightness;
                // Example: a default of 100 selects index 10.
                brightnessComboBox.SelectedIndex = SettingsWindow.defaultBrightness / 10;
            }
        }

        /// <summary>
        /// Drops the DMX overrides: no color override and full brightness, until the next matching
        /// DMX packet sets them again.
        /// </summary>
        private void resetDMXMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OutputControl.color = null;
            OutputControl.brightnessScale = 1.0f;
        }

        /// <summary>
        /// Resets every entry's transition and time to the defaults and sets the transition
        /// controls to match. Their handlers write the same defaults into the selected entry.
        /// </summary>
        private void resetTransitionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            foreach (CueEntryControl cueEntryControl in cueEntryControls)
            {
                CueEntry cueEntry = cueEntryControl.cueEntry;
                cueEntry.transition = SettingsWindow.defaultTransition;
                cueEntry.transitionTime = SettingsWindow.defaultTransitionTime;

                transitionVRadioButton.IsChecked = SettingsWindow.defaultTransition == Transition.V;
                transitionXRadioButton.IsChecked = !transitionVRadioButton.IsChecked;
                transitionTimeComboBox.SelectedItem = Converters.doubleToDoubleTime.Convert(SettingsWindow.defaultTransitionTime, typeof(string), null, null);
            }
        }

        private void undoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            undo();
        }

        public void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            undo();
        }

        /// <summary>
        /// Undo and redo go through the shared CommandManager history, which open, openVicom and
        /// Window_Closing clear.
        /// </summary>
        private void undo()
        {
            CommandManager.undo();
        }

        private void redoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            redo();
        }

        public void Redo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            redo();
        }

        private void redo()
        {
            CommandManager.redo();
        }

        /// <summary>
        /// Undoable append. execute adds the entry to cue and the control to cueEntryControls, and
        /// undo removes both, keeping the two lists aligned index for index.
        /// </summary>
        private class AddCommand : CommandManager.UndoableCommand
        {
            private CueEntryControl cueEntryControl;
            private Cue cue;
            private ObservableCollection<CueEntryControl> cueEntryControls;
            private List<System.Windows.Controls.TextBox> searchableTexts;

			public AddCommand(CueEntryControl cueEntryControl, Cue cue, ObservableCollection<CueEntryControl> cueEntryControls, List<System.Windows.Controls.TextBox> searchableTexts)
            {
                this.cueEntryControl = cueEntryControl;
                this.cue = cue;
                this.cueEntryControls = cueEntryControls;
                this.searchableTexts = searchableTexts;
            }

			public override void execute()
			{
                // With labels locked, the entry's label is kept across cue.Add. Otherwise whatever
                // label Add leaves stands.
                if ( SettingsWindow.labelLocked )
                {
					CueEntry cueEntry = cueEntryControl.cueEntry;

					string previousLabel = cueEntry.label;
					cue.Add(cueEntry);
					cueEntry.label = previousLabel;
                }
                else
                {
					cue.Add(cueEntryControl.cueEntry);
				}

				// The control is added after the entry, so the list box item appears once the cue
				// already contains its entry.
				cueEntryControls.Add(cueEntryControl);
			}

			public override void undo()
			{
				// The control is removed first, then the entry, the reverse of execute.
				cueEntryControls.Remove(cueEntryControl);
				cue.Remove(cueEntryControl.cueEntry);
			}
        }

        /// <summary>
        /// Undoable insert at a fixed index. Undo removes at that same index, which requires that
        /// nothing has been inserted or removed before it since.
        /// </summary>
        private class InsertCommand : CommandManager.UndoableCommand
        {
            private int index;
            private CueEntryControl cueEntryControl;
            private Cue cue;
            private ObservableCollection<CueEntryControl> cueEntryControls;
            private List<System.Windows.Controls.TextBox> searchableTexts;

			public InsertCommand(int index, CueEntryControl cueEntryControl, Cue cue, ObservableCollection<CueEntryControl> cueEntryControls, List<System.Windows.Controls.TextBox> searchableTexts)
            {
                this.index = index;
                this.cueEntryControl = cueEntryControl;
                this.cue = cue;
                this.cueEntryControls = cueEntryControls;
                this.searchableTexts = searchableTexts;
            }

			public override void execute()
			{
                CueEntry cueEntry = cueEntryControl.cueEntry;

				if ( SettingsWindow.labelLocked )
                {
					string previousLabel = cueEntry.label;
					// Label handling matches AddCommand.
					cue.Insert(index, cueEntry);
					cueEntry.label = previousLabel;
				}
                else
                {
					cue.Insert(index, cueEntryControl.cueEntry);
				}

				cueEntryControls.Insert(index, cueEntryControl);
			}

			public override void undo()
			{
				// Removes by position, not by object, so the index must still hold this control.
				cueEntryControls.RemoveAt(index);
				cue.RemoveAt(index);
			}
        }

        /// <summary>
        /// Undoable removal. execute remembers the control at index, so undo can put both the
        /// control and its entry back at the same position, honouring labelLocked like the add
        /// commands.
        /// </summary>
        private class RemoveAtCommand : CommandManager.UndoableCommand
        {
            private int index;
            private CueEntryControl cueEntryControl;
            private Cue cue;
            private ObservableCollection<CueEntryControl> cueEntryControls;
            private List<System.Windows.Controls.TextBox> searchableTexts;

			public RemoveAtCommand(int index, Cue cue, ObservableCollection<CueEntryControl> cueEntryControls, List<System.Windows.Controls.TextBox> searchableTexts)
            {
                this.index = index;
                this.cue = cue;
                this.cueEntryControls = cueEntryControls;
                this.searchableTexts = searchableTexts;
            }

			public override void execute()
			{
				// The control is captured before removal, and its cueEntry is what undo reinserts.
				cueEntryControl = cueEntryControls[index];

				cueEntryControls.RemoveAt(index);
				cue.RemoveAt(index);
			}

			public override void undo()
			{
                if ( SettingsWindow.labelLocked )
                {
					CueEntry cueEntry = cueEntryControl.cueEntry;
					string previousLabel = cueEntry.label;
					cue.Insert(index, cueEntry);
					cueEntry.label = previousLabel;
                }
                else
                {
					cue.Insert(index, cueEntryControl.cueEntry);
				}

				cueEntryControls.Insert(index, cueEntryControl);
				// The remembered control is dropped after undo. A redo runs execute, which looks
				// it up again at index.
				cueEntryControl = null;
			}
        }

        /// <summary>
        /// Shows the controls either as the separate window or, when docked, as controlGrid. Saved
        /// coordinates below zero mean none are stored, as after dockControlsMenuItem_Unchecked;
        /// the window then goes to the main window's top right corner, and that position is saved.
        /// </summary>
        private void showControlsMenuItem_Checked(object sender, RoutedEventArgs e)
        {
            if (!dockControlsMenuItem.IsChecked)
            {
                controlGrid.Visibility = Visibility.Collapsed;
                controlWindow.Show();

                if (Properties.Settings.Default.ControlTop >= 0 && Properties.Settings.Default.ControlLeft >= 0)
                {
                    controlWindow.Top = Properties.Settings.Default.ControlTop;
                    controlWindow.Left = Properties.Settings.Default.ControlLeft;
                }
                else
                {
                    controlWindow.Top = Top;
                    // Right-aligned with the main window: Left plus Width minus the control
                    // window's width.
                    controlWindow.Left = Left + Width - controlWindow.Width;

                    Properties.Settings.Default.ControlTop = controlWindow.Top;
                    Properties.Settings.Default.ControlLeft = controlWindow.Left;
                    Properties.Settings.Default.Save();
                }
            }
            else
            {
                controlGrid.Visibility = Visibility.Visible;
            }

            InvalidateMeasure();
        }

        /// <summary>
        /// Stores the control window's position before hiding it, so showing it again restores the
        /// same spot.
        /// </summary>
        private void showControlsMenuItem_Unchecked(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ControlTop = controlWindow.Top;
            Properties.Settings.Default.ControlLeft = controlWindow.Left;
            Properties.Settings.Default.Save();

            controlWindow.Hide();
            controlGrid.Visibility = Visibility.Collapsed;

            InvalidateMeasure();
        }

        /// <summary>
        /// Docking hides the separate window and shows controlGrid only while controls are visible.
        /// </summary>
        private void dockControlsMenuItem_Checked(object sender, RoutedEventArgs e)
        {
            controlWindow.Hide();

            if (showControlsMenuItem.IsChecked)
            {
                controlGrid.Visibility = Visibility.Visible;
            }

            InvalidateMeasure();
        }

        /// <summary>
        /// Undocking while visible pops the window out at the main window's top right. While
        /// hidden, it sets the stored position to -1, so the next show places it fresh.
        /// </summary>
        private void dockControlsMenuItem_Unchecked(object sender, RoutedEventArgs e)
        {
            if (showControlsMenuItem.IsChecked)
            {
                controlWindow.Show();
                controlWindow.Top = Top;
                controlWindow.Left = Left + Width - controlWindow.Width;
            }
            else
            {
                Properties.Settings.Default.ControlTop = -1.0;
                Properties.Settings.Default.ControlLeft = -1.0;
            }

            // Undocked controls never use controlGrid.
            controlGrid.Visibility = Visibility.Collapsed;

            InvalidateMeasure();
        }

        private void topControlsMenuItem_Checked(object sender, RoutedEventArgs e)
        {
            // Only the control window's own Topmost is changed; the menu state is saved on
            // closing.
            controlWindow.Topmost = true;
        }

        private void topControlsMenuItem_Unchecked(object sender, RoutedEventArgs e)
        {
            controlWindow.Topmost = false;
        }

        private void aboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The about dialog opens at the mouse position, like the other dialogs.
            Point mousePosition = Mouse.GetPosition(this);

            AboutWindow aboutWindow = new AboutWindow();
            aboutWindow.Owner = Window.GetWindow(this);
            aboutWindow.Left = this.Left + mousePosition.X;
            aboutWindow.Top = this.Top + mousePosition.Y;

            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// The radio buttons write into the selected entry. cueEntryListBox_SelectionChanged also
        /// sets them from code, which rewrites the same value.
        /// </summary>
        private void transitionVRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (selectedCueEntry != null)
            {
                selectedCueEntry.transition = Transition.V;
            }
        }

        private void transitionXRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (selectedCueEntry != null)
            {
                selectedCueEntry.transition = Transition.X;
            }
        }

        private void brightnessComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (selectedCueEntry != null)
            {
                // Index times ten, the inverse of the brightness / 10 used when selecting: index 7
                // stores 70.
                selectedCueEntry.brightness = (byte)(brightnessComboBox.SelectedIndex * 10);
            }
        }

        private void transitionTimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (selectedCueEntry != null)
            {
                // Converts the combo box string back to a double with the same converter used to
                // select it.
                selectedCueEntry.transitionTime = (double)Converters.doubleToDoubleTime.ConvertBack(transitionTimeComboBox.SelectedItem, typeof(int), null, null);
            }
        }

        /// <summary>
        /// Moves the selected entry one up by removing it from both lists and reinserting it at
        /// index minus one, restoring its label afterwards when labels are locked. The lists are
        /// edited directly, not through CommandManager. The button is enabled only in edit mode
        /// with an entry above.
        /// </summary>
        private void moveUpButton_Click(object sender, RoutedEventArgs e)
        {
            CueEntryControl currentCueEntryControl = selectedCueEntryControl;
            CueEntry currentCueEntry = selectedCueEntry;
            int selectionIndex = cueEntryListBox.SelectedIndex;
            int newIndex = selectionIndex - 1;

            // The entry and control were captured first, because after removal the selection no
            // longer points at them.
            cue.RemoveAt(selectionIndex);
            cueEntryControls.RemoveAt(selectionIndex);

            string previousLabel = currentCueEntry.label;
            cue.Insert(newIndex, currentCueEntry);
            if (SettingsWindow.labelLocked)
            {
                currentCueEntry.label = previousLabel;
            }
            cueEntryControls.Insert(newIndex, currentCueEntryControl);

            // Reselecting at the new index runs the selection handler, which refreshes the buttons
            // for the new position.
            cueEntryListBox.SelectedIndex = newIndex;
        }

        /// <summary>
        /// Mirror of moveUpButton_Click: reinserts at index plus one. The button is enabled only
        /// with an entry below.
        /// </summary>
        private void moveDownButton_Click(object sender, RoutedEventArgs e)
        {
            CueEntryControl currentCueEntryControl = selectedCueEntryControl;
            CueEntry currentCueEntry = selectedCueEntry;
            int selectionIndex = cueEntryListBox.SelectedIndex;
            int newIndex = selectionIndex + 1;

            cue.RemoveAt(selectionIndex);
            cueEntryControls.RemoveAt(selectionIndex);

            string previousLabel = currentCueEntry.label;
            cue.Insert(newIndex, currentCueEntry);
            if (SettingsWindow.labelLocked)
            {
                currentCueEntry.label = previousLabel;
            }
            cueEntryControls.Insert(newIndex, currentCueEntryControl);

            cueEntryListBox.SelectedIndex = newIndex;
        }

        /// <summary>
        /// The add button only opens its context menu; the menu items do the adding.
        /// </summary>
        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            addButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Turns plain text into the XAML string stored in text1 and text2, formatted with the
        /// current SettingsWindow font, size, style, weight, color and alignment and with zero
        /// paragraph spacing. Static because a field initializer calls it.
        /// </summary>
        private static string getXamlForText(string s)
        {
            SfRichTextBoxAdvExtension richTextBox = new SfRichTextBoxAdvExtension();
            richTextBox.FontFamily = SettingsWindow.font;
            richTextBox.FontSize = SettingsWindow.fontSize;
            richTextBox.FontStyle = SettingsWindow.fontStyle;
            richTextBox.FontWeight = SettingsWindow.fontWeight;

            // Plain text is loaded first, then every paragraph and span in the first section is
            // restyled, as in the 1.0 conversion in open.
            richTextBox.Load( new MemoryStream( Encoding.UTF8.GetBytes( s ) ), FormatType.Text );

            foreach ( Syncfusion.Windows.Controls.RichTextBoxAdv.Node node in richTextBox.Document.Sections.First().Blocks )
            {
                if ( node is Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv )
                {
                    Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv paragraph = ( Syncfusion.Windows.Controls.RichTextBoxAdv.ParagraphAdv ) node;
                    paragraph.ParagraphFormat.TextAlignment = SettingsWindow.textAlignment;
                    paragraph.ParagraphFormat.BeforeSpacing = 0.0;
                    paragraph.ParagraphFormat.AfterSpacing = 0.0;

                    foreach ( Syncfusion.Windows.Controls.RichTextBoxAdv.Node node1 in paragraph.Inlines )
                    {
                        if ( node1 is Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv )
                        {
                            Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv span = ( Syncfusion.Windows.Controls.RichTextBoxAdv.SpanAdv ) node1;

                            span.CharacterFormat.FontFamily = SettingsWindow.font;
                            span.CharacterFormat.FontSize = SettingsWindow.fontSize;
                            span.CharacterFormat.Italic = SettingsWindow.fontStyle == FontStyles.Italic;
                            span.CharacterFormat.Bold = SettingsWindow.fontWeight == FontWeights.Bold;

                            span.CharacterFormat.FontColor = SettingsWindow.textColor;
                        }
                    }
                }
            }

            Stream richTextBoxTextPartStream = new MemoryStream();
            // Saving as XAML and reading the stream from position 0 yields the string.
            richTextBox.Save( richTextBoxTextPartStream, FormatType.Xaml );
            richTextBoxTextPartStream.Position = 0;

            using ( StreamReader sr = new StreamReader( richTextBoxTextPartStream ) )
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Appends an empty text entry with the default brightness and transition through
        /// AddCommand, selects it, scrolls it into view and marks the track unsaved.
        /// </summary>
        private void addTextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CueEntryText cueEntryText = new CueEntryText();

            cueEntryText.brightness = SettingsWindow.defaultBrightness;
            cueEntryText.transition = SettingsWindow.defaultTransition;
            cueEntryText.transitionTime = SettingsWindow.defaultTransitionTime;
            cueEntryText.text1 = emptyXAML;
            cueEntryText.text2 = emptyXAML;

            CueEntryControlText cueEntryControlText = new CueEntryControlText( cueEntryText );
            // Applies the current edit mode once the rich text boxes exist.
            cueEntryControlText.Loaded += delegate( object o, RoutedEventArgs args )
            {
                if ( cueEntryControlText.language1RichTextBox != null ) cueEntryControlText.language1RichTextBox.IsReadOnly = !editing;
                if ( cueEntryControlText.language2RichTextBox != null ) cueEntryControlText.language2RichTextBox.IsReadOnly = !editing;
            };
            cueEntryControlText.adjustDisplay( _displayProperties );

            CommandManager.execute(new AddCommand(cueEntryControlText, cue, cueEntryControls, searchableTexts));

            // The new entry is last, so its index is Count minus one.
            int itemIndex = cueEntryListBox.Items.Count - 1;
            cueEntryListBox.SelectedIndex = itemIndex;
            scrollToTop(itemIndex - 1);

            enterUnsavedState();
        }

        /// <summary>
        /// Same as adding text, for an empty video entry, whose control gets no edit-mode handler.
        /// </summary>
        private void addVideoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CueEntryVideo cueEntryVideo = new CueEntryVideo();

            cueEntryVideo.brightness = SettingsWindow.defaultBrightness;
            cueEntryVideo.transition = SettingsWindow.defaultTransition;
            cueEntryVideo.transitionTime = SettingsWindow.defaultTransitionTime;

            CommandManager.execute(new AddCommand(new CueEntryControlVideo(cueEntryVideo), cue, cueEntryControls, searchableTexts));

            int itemIndex = cueEntryListBox.Items.Count - 1;
            cueEntryListBox.SelectedIndex = itemIndex;
            scrollToTop(itemIndex - 1);

            enterUnsavedState();
        }

        /// <summary>
        /// Same as adding text, for an empty image entry.
        /// </summary>
        private void addImageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CueEntryImage cueEntryImage = new CueEntryImage();

            cueEntryImage.brightness = SettingsWindow.defaultBrightness;
            cueEntryImage.transition = SettingsWindow.defaultTransition;
            cueEntryImage.transitionTime = SettingsWindow.defaultTransitionTime;

            CommandManager.execute(new AddCommand(new CueEntryControlImage(cueEntryImage), cue, cueEntryControls, searchableTexts));

            int itemIndex = cueEntryListBox.Items.Count - 1;
            cueEntryListBox.SelectedIndex = itemIndex;
            scrollToTop(itemIndex - 1);

            enterUnsavedState();
        }

        private void addBeforeButton_Click(object sender, RoutedEventArgs e)
        {
            addBeforeButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Inserts before the selection: the new entry takes the selected index and the old one
        /// shifts down. Example: with selection 3, the new entry goes to 3 and the previously
        /// selected entry moves to 4.
        /// </summary>
        private void addTextBeforeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int destinationIndex = cueEntryListBox.SelectedIndex;

            CueEntryText cueEntryText = new CueEntryText();

            cueEntryText.brightness = SettingsWindow.defaultBrightness;
            cueEntryText.transition = SettingsWindow.defaultTransition;
            cueEntryText.transitionTime = SettingsWindow.defaultTransitionTime;
            cueEntryText.text1 = emptyXAML;
            cueEntryText.text2 = emptyXAML;

            CueEntryControlText cueEntryControlText = new CueEntryControlText(cueEntryText);
            // Unlike the append path, no Loaded handler is attached, so the new control's
            // read-only state is whatever it has by default.
            cueEntryControlText.adjustDisplay( _displayProperties );

            CommandManager.execute(new InsertCommand(destinationIndex, cueEntryControlText, cue, cueEntryControls, searchableTexts));

            cueEntryListBox.SelectedIndex = destinationIndex;
            scrollToTop(destinationIndex - 1);

            enterUnsavedState();
        }

        /// <summary>
        /// Video version of the insert-before path.
        /// </summary>
        private void addVideoBeforeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int destinationIndex = cueEntryListBox.SelectedIndex;

            CueEntryVideo cueEntryVideo = new CueEntryVideo();

            cueEntryVideo.brightness = SettingsWindow.defaultBrightness;
            cueEntryVideo.transition = SettingsWindow.defaultTransition;
            cueEntryVideo.transitionTime = SettingsWindow.defaultTransitionTime;

            CueEntryControl cueEntryControl = new CueEntryControlVideo(cueEntryVideo);

            CommandManager.execute(new InsertCommand(destinationIndex, cueEntryControl, cue, cueEntryControls, searchableTexts));

            cueEntryListBox.SelectedIndex = destinationIndex;
            scrollToTop(destinationIndex - 1);

            enterUnsavedState();
        }

        /// <summary>
        /// Image version of the insert-before path.
        /// </summary>
        private void addImageBeforeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int destinationIndex = cueEntryListBox.SelectedIndex;

            CueEntryImage cueEntryImage = new CueEntryImage();

            cueEntryImage.brightness = SettingsWindow.defaultBrightness;
            cueEntryImage.transition = SettingsWindow.defaultTransition;
            cueEntryImage.transitionTime = SettingsWindow.defaultTransitionTime;

            CueEntryControl cueEntryControl = new CueEntryControlImage(cueEntryImage);

            CommandManager.execute(new InsertCommand(destinationIndex, cueEntryControl, cue, cueEntryControls, searchableTexts));

            cueEntryListBox.SelectedIndex = destinationIndex;
            scrollToTop(destinationIndex - 1);

            enterUnsavedState();
        }

        private void addAfterButton_Click(object sender, RoutedEventArgs e)
        {
            addAfterButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Inserts after the selection at index plus one. This also works at the last entry, since
        /// inserting at Count appends.
        /// </summary>
        private void addTextAfterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int destinationIndex = cueEntryListBox.SelectedIndex + 1;

            CueEntryText cueEntryText = new CueEntryText();

            cueEntryText.brightness = SettingsWindow.defaultBrightness;
            cueEntryText.transition = SettingsWindow.defaultTransition;
            cueEntryText.transitionTime = SettingsWindow.defaultTransitionTime;
            cueEntryText.text1 = emptyXAML;
            cueEntryText.text2 = emptyXAML;

            CueEntryControlText cueEntryControlText = new CueEntryControlText(cueEntryText);
            cueEntryControlText.adjustDisplay( _displayProperties );

            CommandManager.execute(new InsertCommand(destinationIndex, cueEntryControlText, cue, cueEntryControls, searchableTexts));

            cueEntryListBox.SelectedIndex = destinationIndex;
            scrollToTop(destinationIndex - 1);

            enterUnsavedState();
        }

        /// <summary>
        /// Video version of the insert-after path.
        /// </summary>
        private void addVideoAfterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int destinationIndex = cueEntryListBox.SelectedIndex + 1;

            CueEntryVideo cueEntryVideo = new CueEntryVideo();

            cueEntryVideo.brightness = SettingsWindow.defaultBrightness;
            cueEntryVideo.transition = SettingsWindow.defaultTransition;
            cueEntryVideo.transitionTime = SettingsWindow.defaultTransitionTime;

            CueEntryControl cueEntryControl = new CueEntryControlVideo(cueEntryVideo);

            CommandManager.execute(new InsertCommand(destinationIndex, cueEntryControl, cue, cueEntryControls, searchableTexts));

            cueEntryListBox.SelectedIndex = destinationIndex;
            scrollToTop(destinationIndex - 1);

            enterUnsavedState();
        }

        /// <summary>
        /// Image version of the insert-after path.
        /// </summary>
        private void addImageAfterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int destinationIndex = cueEntryListBox.SelectedIndex + 1;

            CueEntryImage cueEntryImage = new CueEntryImage();

            cueEntryImage.brightness = SettingsWindow.defaultBrightness;
            cueEntryImage.transition = SettingsWindow.defaultTransition;
            cueEntryImage.transitionTime = SettingsWindow.defaultTransitionTime;
            
            CueEntryControl cueEntryControl = new CueEntryControlImage(cueEntryImage);

            CommandManager.execute(new InsertCommand(destinationIndex, cueEntryControl, cue, cueEntryControls, searchableTexts));

            cueEntryListBox.SelectedIndex = destinationIndex;
            scrollToTop(destinationIndex - 1);

            enterUnsavedState();
        }

        /// <summary>
        /// Removes the selected entry through RemoveAtCommand. If it was the last one, the
        /// selection moves to the new last entry: with 5 entries and index 4 removed, index 3 is
        /// selected and the list scrolls from 2.
        /// </summary>
        private void removeButton_Click(object sender, RoutedEventArgs e)
        {
            int selectionIndex = cueEntryListBox.SelectedIndex;

            CommandManager.execute(new RemoveAtCommand(selectionIndex, cue, cueEntryControls, searchableTexts));

            if (selectionIndex >= cueEntryListBox.Items.Count)
            {
                cueEntryListBox.SelectedIndex = selectionIndex - 1;
                scrollToTop(selectionIndex - 2);
            }

            enterUnsavedState();
        }

        /// <summary>
        /// Appends the entries of another Cue and queues their controls as open does. Each entry is
        /// cast to CueEntryText, so all must be text entries. When that Cue holds fewer than two
        /// entries, the open dialog follows without the replace warning.
        /// </summary>
        public void insertCue(Cue cue)
        {
            busyIndicator.IsBusy = true;

            string busyText = FindResource("MainWindow_CreateTitleList") as string;
            busyIndicator.LoadingDescription = busyText;

            int cueCount = cue.Count;
            int currentCount = 0;

            foreach (CueEntry cueEntry in cue)
            {
                // A new variable on each iteration, so each queued callback reports its own
                // position.
                int localCount = ++currentCount;

                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                    // this.cue is the window's cue; the parameter cue is only the source.
                    this.cue.Add(cueEntry);

                    CueEntryControlText cueEntryControlText = new CueEntryControlText((CueEntryText)cueEntry);
                    cueEntryControlText.Loaded += delegate( object sender, RoutedEventArgs args )
                    {
                        // Edit mode is read through instance, the live main window, when the
                        // control loads.
                        if (cueEntryControlText.language1RichTextBox != null) cueEntryControlText.language1RichTextBox.IsReadOnly = !instance.editing;
                        if (cueEntryControlText.language2RichTextBox != null) cueEntryControlText.language2RichTextBox.IsReadOnly = !instance.editing;
                    };
                    cueEntryControlText.adjustDisplay( _displayProperties );

                    cueEntryControls.Add(cueEntryControlText);

                    busyIndicator.LoadingDescription = busyText + "\n(" + localCount + "/" + cueCount + ")";
                    busyIndicator.ProgressValue = ((double)localCount / cueCount) * 100;
                }));
            }

            // Queued after every entry: selects the first entry if none is selected, collects
            // garbage and hides the busy indicator.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                if (cueEntryListBox.SelectedIndex < 0)
                {
                    cueEntryListBox.SelectedIndex = 0;
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                busyIndicator.IsBusy = false;
            }));

            enterUnsavedState();

            // Reads the parameter, the source Cue, not the window's cue.
            if ( cue.Count < 2 )
            {
                open( false );
            }
        }

        /// <summary>
        /// Any change to the label box, including the one made when a selection loads the label, is
        /// written to the selected entry and marks the track unsaved.
        /// </summary>
        private void labelTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (selectedCueEntry != null)
            {
                selectedCueEntry.label = labelTextBox.Text;

                enterUnsavedState();
            }
        }

        /// <summary>
        /// The spinner shows positions counted from 1. A value below 1 means no entries, and the
        /// button does nothing.
        /// </summary>
        private void gotoIndexButton_Click(object sender, RoutedEventArgs e)
        {
            if ( gotoIndexUpDown.Value < 1 )
            {
                return;
            }

            // Converts the spinner's position to a list index.
            int index = ( int ) gotoIndexUpDown.Value.Value - 1;
            instance.gotoIndex( index );
        }

        private void gotoLabelButton_Click(object sender, RoutedEventArgs e)
        {
            string label = gotoLabelTextBox.Text;
            instance.gotoLabel( label );
        }

        /// <summary>
        /// Only the upper end is clamped: index 7 in a list of 5 selects 4. With an empty list the
        /// index becomes -1, which clears the selection, and scrollToTop returns early.
        /// </summary>
        public void gotoIndex( int index )
        {
            if ( index >= cueEntryListBox.Items.Count )
            {
                index = cueEntryListBox.Items.Count - 1;
            }

            cueEntryListBox.SelectedIndex = index;
            scrollToTop( index - 1 );
        }

        /// <summary>
        /// Finds the first entry whose label's first line starts with the search text, using a
        /// case-sensitive, culture-sensitive comparison. Example: searching 1 matches label 12 if
        /// it comes before label 1. When nothing matches, a message box says so and the selection
        /// stays.
        /// </summary>
        public void gotoLabel( string label )
        {
            int foundIndex = - 1;

            for ( int i = 0; i < cue.Count; ++i )
            {
                // Environment.NewLine.ToArray() yields its characters, so carriage return and line
                // feed each split the label on their own.
                string[] labelComponents = cue[i].label.Split( Environment.NewLine.ToArray() );
                if ( labelComponents.Length > 0 )
                {
                    if ( labelComponents[0].StartsWith( label ) )
                    {
                        foundIndex = i;
                        break;
                    }
                }
            }

            if ( foundIndex == -1 )
            {
                System.Windows.MessageBox.Show(this, FindResource("MessageBox_NoLabel") as string, FindResource("MessageBox_SelectionInfo") as string, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                cueEntryListBox.SelectedIndex = foundIndex;
                scrollToTop( foundIndex - 1 );
            }
        }

        /// <summary>
        /// Set by Window_KeyDown while a Shift key is held and cleared in Window_KeyUp.
        /// </summary>
        private bool shiftkeyIsDown = false;

        /// <summary>
        /// Keys typed into editable controls are left alone. Everywhere else the key press is
        /// marked handled.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if ( Keyboard.FocusedElement is System.Windows.Controls.TextBox ||
                Keyboard.FocusedElement is Syncfusion.Windows.Shared.UpDown ||
                Keyboard.FocusedElement is ComboBox ||
                Keyboard.FocusedElement is ComboBoxItem ||
                Keyboard.FocusedElement is Menu ||
                Keyboard.FocusedElement is MenuItem ||
                ( Keyboard.FocusedElement is SfRichTextBoxAdvExtension && !( (SfRichTextBoxAdvExtension) Keyboard.FocusedElement ).IsReadOnly ) )
            {
                return;
            }

            e.Handled = true;

            switch ( e.Key )
            {
                case Key.LeftShift:
                case Key.RightShift:
                    // Shift is tracked only outside editable controls, since the early return
                    // skips it there.
                    shiftkeyIsDown = true;
                    break;
                case Key.Return:
                    if (shiftkeyIsDown)
                    {
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Navigation and panic act on key release, again only when focus is not in an editable
        /// control. Page Up or Up selects the previous entry, Page Down or Down the next, and B
        /// toggles panic.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if ( Keyboard.FocusedElement is System.Windows.Controls.TextBox ||
                Keyboard.FocusedElement is Syncfusion.Windows.Shared.UpDown ||
                Keyboard.FocusedElement is ComboBox ||
                Keyboard.FocusedElement is ComboBoxItem ||
                Keyboard.FocusedElement is Menu ||
                Keyboard.FocusedElement is MenuItem ||
                ( Keyboard.FocusedElement is SfRichTextBoxAdvExtension && !( (SfRichTextBoxAdvExtension) Keyboard.FocusedElement ).IsReadOnly ) )
            {
                return;
            }

            switch ( e.Key )
            {
                case Key.Prior:
                case Key.Up:
                    selectPrevious();

                    e.Handled = true;
                    break;
                case Key.Next:
                case Key.Down:
                    selectNext();

                    e.Handled = true;
                    break;
				case Key.B:
                    // Setting IsChecked fires the checked or unchecked handler, which blanks or
                    // restores the outputs. The Click event is raised afterwards too, with focus
                    // on the toggle button.
                    Keyboard.ClearFocus();
                    panicToggleButton.IsChecked = !panicToggleButton.IsChecked;
                    Keyboard.Focus(panicToggleButton);
                    panicToggleButton.RaiseEvent(new RoutedEventArgs(ToggleButton.ClickEvent));

                    e.Handled = true;
					break;
				case Key.LeftShift:
				case Key.RightShift:
					shiftkeyIsDown = false;
					break;
			}
        }

        /// <summary>
        /// Clicking elsewhere pulls focus out of text boxes, spinners, combo boxes and menus into
        /// the list box, so key navigation works again.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ( Keyboard.FocusedElement is System.Windows.Controls.TextBox ||
                Keyboard.FocusedElement is Syncfusion.Windows.Shared.UpDown ||
                Keyboard.FocusedElement is ComboBox ||
                Keyboard.FocusedElement is ComboBoxItem ||
                Keyboard.FocusedElement is Menu ||
                Keyboard.FocusedElement is MenuItem )
            {
                Keyboard.ClearFocus();
                cueEntryListBox.Focus();
            }
        }

        /// <summary>
        /// Inside an editable rich text box or TextBox, keys reach the control, except Shift+Enter.
        /// Anywhere else, all keys are swallowed before the list box handles them, so its own
        /// keyboard selection never runs and navigation goes through Window_KeyUp.
        /// </summary>
        private void cueEntryListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ( ( Keyboard.FocusedElement is SfRichTextBoxAdv && !( (SfRichTextBoxAdv) Keyboard.FocusedElement ).IsReadOnly ) ||
                ( Keyboard.FocusedElement is System.Windows.Controls.TextBox && !( (System.Windows.Controls.TextBox) Keyboard.FocusedElement ).IsReadOnly ) )
            {
                if ( e.KeyboardDevice.Modifiers == ModifierKeys.Shift && e.Key == Key.Return )
                {
                    e.Handled = true;
                }
                else
                {
                    e.Handled = false;
                }
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Entering edit mode. After the password check, the add buttons are enabled when there are
        /// entries, and the selection is scrolled into view either way.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            Point mousePosition = Mouse.GetPosition(this);
            bool restart = false;

            if (SettingsWindow.passwordRequired)
            {
                bool correct = false;

                while (!correct && !restart)
                {
                    PasswordInput passwordInput = new PasswordInput();
                    passwordInput.Owner = Window.GetWindow(this);
                    passwordInput.Left = this.Left + mousePosition.X;
                    passwordInput.Top = this.Top + mousePosition.Y;

                    bool? result = passwordInput.ShowDialog();
                    if (result != true)
                    {
                        restart = true;
                    }

                    if (!restart)
                    {
                        // Same password comparison as in settingsMenuItem_Click.
                        correct = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                    }
                }
            }

            if (!restart)
            {
                addBeforeButton.IsEnabled = addAfterButton.IsEnabled = cueEntryListBox.Items.Count > 0;
            }
            else
            {
                // The two-way binding has already turned edit mode on; Cancel turns it off again.
                editing = false;
            }

            cueEntryListBox.ScrollIntoView(cueEntryListBox.SelectedItem);
        }

        /// <summary>
        /// Leaving edit mode disables adding and scrolls so that two entries above the selection
        /// are visible.
        /// </summary>
        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            addBeforeButton.IsEnabled = addAfterButton.IsEnabled = false;

            int selectionIndex = cueEntryListBox.SelectedIndex - 2;
            scrollToTop(selectionIndex);
        }

        /// <summary>
        /// Locking labels needs no password.
        /// </summary>
        private void lockCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SettingsWindow.labelLocked = true;
        }

        /// <summary>
        /// Unlocking labels needs the password when one is required.
        /// </summary>
        private void lockCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            Point mousePosition = Mouse.GetPosition(this);
            bool restart = false;

            if (SettingsWindow.passwordRequired)
            {
                bool correct = false;

                while (!correct && !restart)
                {
                    PasswordInput passwordInput = new PasswordInput();
                    passwordInput.Owner = Window.GetWindow(this);
                    passwordInput.Left = this.Left + mousePosition.X;
                    passwordInput.Top = this.Top + mousePosition.Y;

                    bool? result = passwordInput.ShowDialog();
                    if (result != true)
                    {
                        restart = true;
                    }

                    if (!restart)
                    {
                        correct = Encryption.encrypt(passwordInput.inputString, "ENCRYPTION_KEY_PLACEHOLDER") == SettingsWindow.passwordString;
                    }
                }
            }

            if (!restart)
            {
                SettingsWindow.labelLocked = false;
            }
            else
            {
                // Cancel keeps the box as labelLocked still says.
                lockCheckBox.IsChecked = SettingsWindow.labelLocked;
            }
        }

		/// <summary>
		/// The auto-advance interval is autoUpDown in seconds, rounded to one decimal and converted
		/// to milliseconds: 2.46 gives 2500. Value is dereferenced directly, so the spinner must
		/// hold a value.
		/// </summary>
		private void autoToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			autoTimer.Interval = Math.Round(autoUpDown.Value.Value, 1) * 1000;
			autoTimer.Start();

			enterUnsavedState();
		}

		private void autoToggleButton_Unchecked(object sender, RoutedEventArgs e)
		{
			// Stops auto-advance; the interval is kept for the next start.
			autoTimer.Stop();

			enterUnsavedState();
		}

		/// <summary>
		/// Interval changes also apply to a running timer.
		/// </summary>
		private void autoUpDown_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			autoTimer.Interval = Math.Round(autoUpDown.Value.Value, 1) * 1000;

			enterUnsavedState();
		}

        /// <summary>
        /// Authentication is handled by the App, and handleAuthentication reacts through its
        /// authenticationChanged event.
        /// </summary>
        private void authenticateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).tryAuthentication();
        }
    }
}
