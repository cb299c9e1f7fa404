namespace Zalvetor.Exodus.Utilities
{
    public static class DebugUtils
    {
        public static bool Active = true;

        /// <summary>
        /// The condition and message are never checked, so this call does nothing whether Active is
        /// true or false.
        /// </summary>
        public static void DebugAssert(bool condition, string message)
        {
            if (!Active)
            {
                return;
            }
        }
    }
}
