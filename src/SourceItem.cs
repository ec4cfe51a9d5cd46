/*
 * Pairs a recording source with a display name for showing in a list.
 */
using System.Windows.Forms;
using ScreenRecorderLib;

namespace ClearCapture
{
    internal sealed class SourceItem
    {
        internal readonly RecordingSourceBase Source;
        internal readonly string Name;
        internal SourceItem(RecordingSourceBase source, string name) { Source = source; Name = name; }
        /// <summary>
        /// WinForms list controls display an item's ToString text by default.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
