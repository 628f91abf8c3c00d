using System.Windows.Controls;

namespace Supertitle
{
    /// <summary>
    /// Base of the controls that show one entry in the cue list.
    /// </summary>
    public abstract class CueEntryControl : UserControl
    {
        public CueEntry cueEntry { get; set; }

        public virtual void updateSettings()
        {
        }
    }
}
