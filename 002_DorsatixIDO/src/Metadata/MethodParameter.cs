/*
 * Describes one parameter of a method: its sequence, set once in the constructor, and its name,
 * data type and direction flags, which MethodCollection assigns from metadata rows.
 */
namespace Dorsatix.IDO.Metadata
{
    public class MethodParameter
    {
        #region Public Properties

        public short Sequence
        {
            get { return mSequence; }
        }

        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        public string DataType
        {
            get { return mDataType; }
            set { mDataType = value; }
        }

        public bool Input
        {
            get { return mInput; }
            set { mInput = value; }
        }

        public bool Output
        {
            get { return mOutput; }
            set { mOutput = value; }
        }

        #endregion

        #region Constructors/Destructor

        public MethodParameter(short sequence)
        {
            mSequence = sequence;
        }

        #endregion

        #region Private Fields

        private short mSequence = 0;
        private string mName = string.Empty;
        private string mDataType = string.Empty;
        /// <summary>
        /// New parameters default to input-only until Input and Output are assigned.
        /// </summary>
        private bool mInput = true;
        private bool mOutput = false;

        #endregion
    }
}
