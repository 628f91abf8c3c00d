namespace Supertitle
{
    /// <summary>
    /// A slide in both languages, each held as flow-document XAML.
    /// </summary>
    public class CueEntryText : CueEntry
    {
        private string _text1;
        private string _text2;

        public override CueEntryType type
        {
            get { return CueEntryType.TEXT; }
        }

        public string text1
        {
            get { return _text1; }
            set { _text1 = value; raisePropertyChanged(); }
        }

        public string text2
        {
            get { return _text2; }
            set { _text2 = value; raisePropertyChanged(); }
        }
    }
}
