/*
 * Shows the wait cursor for the life of a using block and restores whatever cursor was current
 * before, on Dispose.
 */
using System;
using System.Windows.Forms;

namespace NormeTix.Time.Service
{
    public class WaitCursor : IDisposable
    {
        private readonly Cursor previousCursor;

        public WaitCursor()
        {
            previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = previousCursor;
        }
    }
}
