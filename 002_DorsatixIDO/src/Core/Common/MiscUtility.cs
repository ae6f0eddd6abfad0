namespace Dorsatix.Core.Common
{
    public static class MiscUtility
    {
        public static int OneBasedToZeroBasedIndex(int index)
        {
            return index - 1;
        }
    }

    public static class ObjectConstants
    {
        /// <summary>
        /// User ID of the super user.
        /// </summary>
        public const decimal SuperUserId = 1m;
    }
}
