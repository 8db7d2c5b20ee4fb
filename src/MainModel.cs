namespace PrefPanel
{
    /// <summary>
    /// The preferences panel's model, as far as this library uses it: it keeps whether the auth
    /// manager is running, which HTTPProvider sets when it starts the auth manager and clears when
    /// it shuts it down.
    /// </summary>
    public static class MainModel
    {
        private static bool s_AuthManFlag = false;

        public static void SetAuthManFlag(bool flag)
        {
            s_AuthManFlag = flag;
        }
    }
}
