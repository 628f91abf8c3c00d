/*
 * A video slide of a cue holds a file path and the way the video fills the output. Both setters
 * raise a property change for bound views. The default Uniform stretch fits the picture without
 * distorting it.
 */
using System.Windows.Media;

namespace Supertitle
{
    public class CueEntryVideo : CueEntry
    {
        private string _source = "";
        private Stretch _stretch = Stretch.Uniform;

        public override CueEntryType type
        {
            get { return CueEntryType.VIDEO; }
        }

        /// <summary>
        /// The file's path; empty for none.
        /// </summary>
        public string source
        {
            get { return _source; }
            set { _source = value; raisePropertyChanged(); }
        }

        public Stretch stretch
        {
            get { return _stretch; }
            set { _stretch = value; raisePropertyChanged(); }
        }
    }
}
