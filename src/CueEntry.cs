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

}
