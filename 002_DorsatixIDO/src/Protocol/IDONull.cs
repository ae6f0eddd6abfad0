using System;

namespace Dorsatix.IDO.Protocol
{
    /// <summary>
    /// The IDO null value. Its text form stands for a null among the runtime's text values; it is
    /// neither null nor an empty string.
    /// </summary>
    public sealed class IDONull
    {
        public const string Text = "\u2400";

        public static readonly IDONull Value = new IDONull();

        private IDONull()
        {
        }

        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// True for null, DBNull, the IDO null and its text form.
        /// </summary>
        public static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value || value is IDONull || (value as string) == Text;
        }
    }
}
