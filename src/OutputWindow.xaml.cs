/*
 * Shows cue entries on an output window through two stacked content hosts: contentA holds what is
 * on screen and contentB holds the incoming entry. setContent cuts straight to a new entry, while
 * changeContent cross-fades the two hosts with a single shared storyboard and promotes the
 * incoming content when the fade completes. Each entry type has a pair of controls, A and B, and
 * swapContent exchanges that pair so the shown control always sits in contentA. Every change first
 * calls stopAnimation, because the storyboard is reused and its Completed handler is attached once
 * per fade. An overlay covers the output whenever the application is not authenticated.
 */
using MXAPI;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Supertitle
{
    public partial class OutputWindow : Window
    {
        /// <summary>
        /// Grid size and language options from the display window; they fix the content size and
        /// which language panels text entries show.
        /// </summary>
        DisplayWindow.DisplayMatrix displayMatrix;
        public OutputWindow(DisplayWindow.DisplayMatrix displayMatrix)
        {
            InitializeComponent();
            this.displayMatrix = displayMatrix;

            // The content size is the element dimension times the matrix size; for example, 3 by 2
            // elements of dimension 100 give 300 by 200.
            var elementDim = DisplayWindow.elementDimension;

            double width = elementDim * displayMatrix.dimensionX;
            double height = elementDim * displayMatrix.dimensionY;

            content.Width = width;
            content.Height = height;

            // Caps the shared storyboard at 25 frames per second for every fade it runs.
            Timeline.SetDesiredFrameRate(storyboard, 25);
        }

        #region Window

        /// <summary>
        /// While true, closing only minimizes the window; set it to false before Close so the
        /// window really closes and unsubscribes from the application's authentication event.
        /// </summary>
        public bool preventClosing = true;

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (preventClosing)
            {
                e.Cancel = true;
                this.WindowState = WindowState.Minimized;
            } else
            {
                ((App)Application.Current).authenticationChanged -= handleAuthentication;
            }
        }

        /// <summary>
        /// Applies the current authentication state before subscribing, so the overlay is right
        /// from the first frame shown.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            handleAuthentication();
            ((App)Application.Current).authenticationChanged += handleAuthentication;
        }
        #endregion Window

        private void handleAuthentication()
        {
            var app = (App)Application.Current;
            // contentBlocker hides the output while the application is not authenticated.
            contentBlocker.Visibility = app.authenticated ? Visibility.Hidden : Visibility.Visible;
        }


        public void setContentVisibility(bool visible)
        {
            // Both hosts are set together, so the visibility still holds after a swap moves
            // controls between them.
            contentA.Visibility = contentB.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        public void toggleContentVisibility()
        {
            // The new state is decided by contentA alone and then written to both hosts.
            contentA.Visibility = contentB.Visibility = contentA.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Every control starts bound to an empty entry. A controls are the ones shown and B
        /// controls are the ones being prepared; swapContent exchanges each pair.
        /// </summary>
        OutputControlText outputControlTextA = new OutputControlText(new CueEntryText());
        OutputControlImage outputControlImageA = new OutputControlImage(new CueEntryImage());
        OutputControlVideo outputControlVideoA = new OutputControlVideo(new CueEntryVideo());
        OutputControlText outputControlTextB = new OutputControlText(new CueEntryText());
        OutputControlImage outputControlImageB = new OutputControlImage(new CueEntryImage());
        OutputControlVideo outputControlVideoB = new OutputControlVideo(new CueEntryVideo());

        /// <summary>
        /// Shows an entry at once, with no transition: it is loaded into contentB and then
        /// swapContent moves it into contentA.
        /// </summary>
        public void setContent(CueEntry cueEntry)
        {
            if (cueEntry is CueEntryText)
            {
                // With both languages and vertical alignment the grid is 2 rows by 1 column, with
                // horizontal alignment 1 row by 2 columns, and with a single language 1 by 1.
                var languages = ((displayMatrix.language1 && displayMatrix.language2) ? 2 : 1);
                var rows = displayMatrix.languageAlignment == Orientation.Vertical ? languages : 1;
                var columns = displayMatrix.languageAlignment == Orientation.Vertical ? 1 : languages;

                // Both text controls get the layout because either one may end up shown after the
                // swap.
                outputControlTextA.languageGrid.Rows = rows;
                outputControlTextA.languageGrid.Columns = columns;
                outputControlTextA.language1Grid.Visibility = displayMatrix.language1 ? Visibility.Visible : Visibility.Collapsed;
                outputControlTextA.language2Grid.Visibility = displayMatrix.language2 ? Visibility.Visible : Visibility.Collapsed;

                outputControlTextB.languageGrid.Rows = rows;
                outputControlTextB.languageGrid.Columns = columns;
                outputControlTextB.language1Grid.Visibility = displayMatrix.language1 ? Visibility.Visible : Visibility.Collapsed;
                outputControlTextB.language2Grid.Visibility = displayMatrix.language2 ? Visibility.Visible : Visibility.Collapsed;
            }

            // A cut during a fade discards that fade; stopAnimation does nothing when the
            // storyboard has no children.
            stopAnimation();
            switch (cueEntry.type)
            {
                case CueEntryType.TEXT:
                    outputControlTextB.changeDataBinding((CueEntryText) cueEntry);
                    contentB.Content = outputControlTextB;
                    break;
                case CueEntryType.IMAGE:
                    outputControlImageB.changeDataBinding((CueEntryImage) cueEntry);
                    contentB.Content = outputControlImageB;
                    break;
                case CueEntryType.VIDEO:
                    outputControlVideoB.changeDataBinding((CueEntryVideo) cueEntry);
                    contentB.Content = outputControlVideoB;
                    break;
            }
            swapContent();
        }

        /// <summary>
        /// Moves to an entry with the fade given by its transition and transitionTime.
        /// </summary>
        public void changeContent(CueEntry cueEntry)
        {
            if (cueEntry is CueEntryText)
            {
                var languages = ((displayMatrix.language1 && displayMatrix.language2) ? 2 : 1);
                var rows = displayMatrix.languageAlignment == Orientation.Vertical ? languages : 1;
                var columns = displayMatrix.languageAlignment == Orientation.Vertical ? 1 : languages;

                outputControlTextA.languageGrid.Rows = rows;
                outputControlTextA.languageGrid.Columns = columns;
                outputControlTextA.language1Grid.Visibility = displayMatrix.language1 ? Visibility.Visible : Visibility.Collapsed;
                outputControlTextA.language2Grid.Visibility = displayMatrix.language2 ? Visibility.Visible : Visibility.Collapsed;

                outputControlTextB.languageGrid.Rows = rows;
                outputControlTextB.languageGrid.Columns = columns;
                outputControlTextB.language1Grid.Visibility = displayMatrix.language1 ? Visibility.Visible : Visibility.Collapsed;
                outputControlTextB.language2Grid.Visibility = displayMatrix.language2 ? Visibility.Visible : Visibility.Collapsed;
            }


            // Settles any fade still running by promoting its incoming content, so the new fade
            // always starts from contentA at full opacity and an empty contentB.
            stopAnimation();
            swapContent();



            // If this entry is already the one shown, the display is left as it is and no fade
            // runs.
            if (contentA.Content is OutputControl && cueEntry == ((OutputControl) contentA.Content).cueEntry)
            {
                return;
            }

            // For V the outgoing fade takes the first 52 percent and the incoming one starts at 48
            // percent, so they overlap. For 2 s, A fades from 1 to 0 over 1.04 s, and B starts at
            // 0.96 s and reaches 1 at 2.0 s.
            if (cueEntry.transition == Transition.V)
            {

                Duration duration = TimeSpan.FromSeconds(cueEntry.transitionTime * 0.52);
                DoubleAnimation opacityAnimationForContentA = new DoubleAnimation(1, 0, duration, FillBehavior.HoldEnd);

                DoubleAnimation opacityAnimationForContentB = new DoubleAnimation(0, 1, duration, FillBehavior.HoldEnd);
                opacityAnimationForContentB.BeginTime = TimeSpan.FromSeconds(cueEntry.transitionTime * 0.48);

                //prepare newContent
                switch (cueEntry.type)
                {
                    case CueEntryType.TEXT:
                        outputControlTextB.changeDataBinding((CueEntryText) cueEntry);
                        contentB.Content = outputControlTextB;
                        break;
                    case CueEntryType.IMAGE:
                        outputControlImageB.changeDataBinding((CueEntryImage) cueEntry);
                        contentB.Content = outputControlImageB;
                        break;
                    case CueEntryType.VIDEO:
                        outputControlVideoB.changeDataBinding((CueEntryVideo) cueEntry);
                        contentB.Content = outputControlVideoB;
                        break;
                }

                //animate
                Storyboard.SetTarget(opacityAnimationForContentA, contentA);
                Storyboard.SetTargetProperty(opacityAnimationForContentA, new PropertyPath(OpacityProperty));

                // Both animations go into the shared storyboard; stopAnimation clears them before
                // the next change.
                storyboard.Children.Add(opacityAnimationForContentA);

                Storyboard.SetTarget(opacityAnimationForContentB, contentB);
                Storyboard.SetTargetProperty(opacityAnimationForContentB, new PropertyPath(OpacityProperty));

                storyboard.Children.Add(opacityAnimationForContentB);

                // The handler is attached once per fade and detached in stopAnimation, so at most
                // one subscription is ever active.
                storyboard.Completed += storyboard_Completed;
                storyboard.Begin();
            }
            else //Transition.X
            {

                
                // For X both fades run at the same time over the whole transitionTime; for 2 s, A
                // goes from 1 to 0 and B from 0 to 1, both over 2 s.
                Duration duration = TimeSpan.FromSeconds(cueEntry.transitionTime);

                DoubleAnimation opacityAnimationForContentA = new DoubleAnimation(1, 0, duration, FillBehavior.HoldEnd);

                DoubleAnimation opacityAnimationForContentB = new DoubleAnimation(0, 1, duration, FillBehavior.HoldEnd);

                //prepare newContent
                switch (cueEntry.type)
                {
                    case CueEntryType.TEXT:
                        outputControlTextB.changeDataBinding((CueEntryText) cueEntry);
                        contentB.Content = outputControlTextB;
                        break;
                    case CueEntryType.IMAGE:
                        outputControlImageB.changeDataBinding((CueEntryImage) cueEntry);
                        contentB.Content = outputControlImageB;
                        break;
                    case CueEntryType.VIDEO:
                        outputControlVideoB.changeDataBinding((CueEntryVideo) cueEntry);
                        contentB.Content = outputControlVideoB;
                        break;
                }

                //animate
                Storyboard.SetTarget(opacityAnimationForContentA, contentA);
                Storyboard.SetTargetProperty(opacityAnimationForContentA, new PropertyPath(OpacityProperty));

                storyboard.Children.Add(opacityAnimationForContentA);

                Storyboard.SetTarget(opacityAnimationForContentB, contentB);
                Storyboard.SetTargetProperty(opacityAnimationForContentB, new PropertyPath(OpacityProperty));

                storyboard.Children.Add(opacityAnimationForContentB);

                storyboard.Completed += storyboard_Completed;
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Shared by both fade kinds and by swapContent, so its children and handler must be reset
        /// between uses.
        /// </summary>
        Storyboard storyboard = new Storyboard();

        /// <summary>
        /// When a fade ends, its incoming content becomes the shown content.
        /// </summary>
        void storyboard_Completed(object sender, EventArgs e)
        {
            stopAnimation();
            swapContent();
        }

        /// <summary>
        /// Stops the storyboard and removes its clocks, so the held opacities are released. It then
        /// drops the animations and detaches the handler, leaving a clean storyboard for the next
        /// use.
        /// </summary>
        void stopAnimation()
        {
            if (storyboard.Children.Count > 0)
            {
                storyboard.Stop();

                //reset animation
                storyboard.Remove();
                storyboard.Children.Clear();

                storyboard.Completed -= storyboard_Completed;
            }
        }

        /// <summary>
        /// Fixes the opacities, then moves the control in contentB into contentA by exchanging that
        /// type's A and B references.
        /// </summary>
        void swapContent()
        {

            //keep contentA & contentB the same opacity no swap animation
            DoubleAnimation opacityAnimationForContentB = new DoubleAnimation(0, 0, TimeSpan.Zero, FillBehavior.HoldEnd);
            DoubleAnimation opacityAnimationForContentA = new DoubleAnimation(1, 1, TimeSpan.Zero, FillBehavior.HoldEnd);

            //animate
            Storyboard.SetTarget(opacityAnimationForContentA, contentA);
            Storyboard.SetTargetProperty(opacityAnimationForContentA, new PropertyPath(OpacityProperty));
            storyboard.Children.Add(opacityAnimationForContentA);

            Storyboard.SetTarget(opacityAnimationForContentB, contentB);
            Storyboard.SetTargetProperty(opacityAnimationForContentB, new PropertyPath(OpacityProperty));
            storyboard.Children.Add(opacityAnimationForContentB);

            // No Completed handler is attached here, and these animations stay in the storyboard
            // until the next stopAnimation clears them.
            storyboard.Begin();


            //assign references and update dataContext if needed
            if (contentB.Content != null)
            {
                // Only the pair for the incoming entry's type is exchanged; the old shown control,
                // now B, is unbound with null. Controls of other types keep their bindings but are
                // simply no longer hosted.
                switch (((OutputControl) contentB.Content).cueEntry.type)
                {
                    case CueEntryType.TEXT:
                        OutputControlText tempText = outputControlTextA;
                        outputControlTextA = outputControlTextB;
                        outputControlTextB = tempText;

                        contentA.Content = outputControlTextA;
                        outputControlTextB.changeDataBinding(null);
                        break;
                    case CueEntryType.IMAGE:
                        OutputControlImage tempImage = outputControlImageA;
                        outputControlImageA = outputControlImageB;
                        outputControlImageB = tempImage;

                        contentA.Content = outputControlImageA;
                        outputControlImageB.changeDataBinding(null);
                        break;
                    case CueEntryType.VIDEO:
                        OutputControlVideo tempVideo = outputControlVideoA;
                        outputControlVideoA = outputControlVideoB;
                        outputControlVideoB = tempVideo;

                        contentA.Content = outputControlVideoA;
                        outputControlVideoB.changeDataBinding(null);
                        break;
                }

                // Emptying contentB makes a second swap with nothing new loaded leave the
                // references alone.
                contentB.Content = null;

            }

            //set opacity manually to make sure animation finished correctly
            contentA.Opacity = 1;
            // These base values are what remain visible once stopAnimation removes the animation
            // clocks.
            contentB.Opacity = 0;
        }

        /// <summary>
        /// Refreshes the settings of both text controls; the image and video controls are not
        /// updated here.
        /// </summary>
        public void updateSettings()
        {
            outputControlTextA.updateSettings();
            outputControlTextB.updateSettings();
        }

    }
}
