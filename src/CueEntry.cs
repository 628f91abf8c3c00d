using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Supertitle
{
    /// <summary>
    /// Media kind of a cue; it picks which pair of output controls shows it.
    /// </summary>
    public enum CueEntryType
    {
        TEXT,
        VIDEO,
        IMAGE
    }

    /// <summary>
    /// V fades out and then in with a short overlap, while X cross-fades over the whole time.
    /// </summary>
    public enum Transition
    {
        V,
        X
    };

    /// <summary>
    /// One entry of a cue list. Every setter raises PropertyChanged with the property's name.
    /// </summary>
    public abstract class CueEntry : INotifyPropertyChanged
    {
        private string _label = "";
        private int _index;
        private Transition _transition;
        private byte _brightness = 100;
        private double _transitionTime;
        private bool _isCustomLocked;

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract CueEntryType type { get; }

        public string label
        {
            get { return _label; }
            set { _label = value; raisePropertyChanged(); }
        }

        /// <summary>
        /// 1-based position in its Cue.
        /// </summary>
        public int index
        {
            get { return _index; }
            set { _index = value; raisePropertyChanged(); }
        }

        public Transition transition
        {
            get { return _transition; }
            set { _transition = value; raisePropertyChanged(); }
        }

        /// <summary>
        /// Percent, 0 to 100.
        /// </summary>
        public byte brightness
        {
            get { return _brightness; }
            set { _brightness = value; raisePropertyChanged(); }
        }

        /// <summary>
        /// Seconds.
        /// </summary>
        public double transitionTime
        {
            get { return _transitionTime; }
            set { _transitionTime = value; raisePropertyChanged(); }
        }

        /// <summary>
        /// A locked entry keeps its own brightness, transition and formatting when the general
        /// settings change.
        /// </summary>
        public bool isCustomLocked
        {
            get { return _isCustomLocked; }
            set { _isCustomLocked = value; raisePropertyChanged(); }
        }

        protected void raisePropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
