namespace Zalvetor.Exodus.Utilities
{
    public static class DebugUtils
    {
        public static bool Active = true;

        /// <summary>
        /// Asserts the condition with the message while Active is true; does nothing otherwise.
        /// </summary>
        public static void DebugAssert(bool condition, string message)
        {
            if (!Active)
            {
                return;
            }

            System.Diagnostics.Debug.Assert(condition, message);
        }
    }
}
