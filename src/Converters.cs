/*
 * Maps language picker entries to language names and culture tags, and holds one shared instance
 * of each time converter for use elsewhere.
 */
using System.Windows;
using System.Windows.Controls;

namespace Supertitle {
    /// <summary>
    /// getLanguageName and getLanguageCulture chain: index → name → culture tag, e.g. 1 →
    /// "german" → "de-DE".
    /// </summary>
    public static class Converters {
        /// <summary>
        /// item must be a ComboBoxItem, otherwise the as cast yields null and reading Name throws.
        /// </summary>
        public static string getLanguageString(object item) {
            return (item as ComboBoxItem).Name;
        }
        public static string getLanguageName(int language) {
            switch (language) {
                case 0:
                    return "english";
                case 1:
                    return "german";
                // Any index other than 0 or 1 falls back to english, e.g. 7 → "english" → "en-US".
                default:
                    return "english";
            }
        }
        public static string getLanguageCulture(string language) {
            switch (language) {
                case "english":
                    return "en-US";
                case "german":
                    return "de-DE";
                default:
                    return "en-US";
            }
        }
        /// <summary>
        /// Created once when the class is first used and shared by all callers.
        /// </summary>
        public static IntToDoubleTime intToDoubleTime = new IntToDoubleTime();
        public static IntRangeToDoubleTimeRange intRangeToDoubleTimeRange = new IntRangeToDoubleTimeRange();
        public static DoubleToDoubleTime doubleToDoubleTime = new DoubleToDoubleTime();
        public static DoubleRangeToDoubleTimeRange doubleRangeToDoubleTimeRange = new DoubleRangeToDoubleTimeRange();
    }

}
