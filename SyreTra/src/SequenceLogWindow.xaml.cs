using System.Windows;

namespace SyreTra
{
    /// <summary>
    /// Lists the steps of the running sequences, one line per entry.
    /// </summary>
    public partial class SequenceLogWindow : Window
    {
        /// <summary>
        /// Creates the empty log.
        /// </summary>
        public SequenceLogWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Appends one entry as a line and scrolls to it; call it on the UI thread.
        /// </summary>
        public void AddLogEntry(string entry)
        {
            txtLog.AppendText(entry.EndsWith("\n") ? entry : entry + "\r\n");
            txtLog.ScrollToEnd();
        }
    }
}
