namespace CalroRix
{
    // Holds the most recent licensing/status note.
    internal static class HaLic
    {
        /// <summary>
        /// The field is volatile, so a note written on one thread is seen on others without a lock.
        /// </summary>
        internal static volatile string Note = "";
    }
}
