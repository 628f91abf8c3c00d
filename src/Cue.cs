namespace Supertitle
{
    /// <summary>
    /// A track's list of entries. Each entry's index is its 1-based position, and an entry that
    /// is added or inserted gets that number as its label.
    /// </summary>
    public class Cue : ObservableRangeCollection<CueEntry>
    {
        protected override void InsertItem(int index, CueEntry item)
        {
            base.InsertItem(index, item);
            item.label = (index + 1).ToString();
            renumber(index);
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            renumber(index);
        }

        private void renumber(int from)
        {
            for (int i = from; i < Count; i++)
            {
                this[i].index = i + 1;
            }
        }
    }
}
