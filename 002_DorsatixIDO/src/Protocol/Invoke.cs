/*
 * Defines the request and response payloads of a method call. Both share InvokeDataBase, which
 * writes and reads the IDO name, the method name and the parameter list. The response adds a
 * return value and can be built from a request, taking over the request's parameter list object
 * itself. Values written back into that list are therefore seen through both payloads.
 */
using System.Xml.Linq;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Protocol
{
    public abstract class InvokeDataBase : PayloadBase
    {
        protected InvokeDataBase()
        {
            // New payloads start with an empty list, so Parameters is not null before ReadFrom or
            // a setter replaces it.
            Parameters = new InvokeParameterList();
        }

        public string IDOName { get; set; }
        public string MethodName { get; set; }
        public InvokeParameterList Parameters { get; set; }

        protected XElement ToElement(string name)
        {
            XElement e = new XElement(name);
            Xml.Set(e, "IDOName", IDOName);
            Xml.Set(e, "MethodName", MethodName);
            e.Add(Parameters.ToElement());
            return e;
        }

        protected void ReadFrom(XElement e)
        {
            IDOName = Xml.Text(e, "IDOName", null);
            MethodName = Xml.Text(e, "MethodName", null);
            // Replaces the list the constructor created with one read from the Parameters child
            // element.
            Parameters = InvokeParameterList.FromElement(e.Element("Parameters"));
        }
    }

    public class InvokeRequestData : InvokeDataBase
    {
        internal override XElement ToElement()
        {
            return ToElement("InvokeRequestData");
        }

        internal static InvokeRequestData FromElement(XElement e)
        {
            InvokeRequestData r = new InvokeRequestData();
            r.ReadFrom(e);
            return r;
        }
    }

    /// <summary>
    /// The result of a method call: its return value, and its parameters with the by-ref ones
    /// written back (the request's own parameter list).
    /// </summary>
    public class InvokeResponseData : InvokeDataBase
    {
        public InvokeResponseData()
        {
        }

        public InvokeResponseData(InvokeRequestData request)
        {
            IDOName = request.IDOName;
            MethodName = request.MethodName;
            // The same list object is shared, not copied, so by-ref values written through the
            // response also show in the request.
            Parameters = request.Parameters;
        }

        public string ReturnValue { get; set; }

        public bool HasIntegerReturnValue(out int value)
        {
            // int.MinValue is the fallback that marks text not read as an integer, in which case
            // value is reset to 0. A return value of exactly int.MinValue is therefore reported as
            // not an integer.
            value = TextUtil.ParseNormalizedString(ReturnValue, int.MinValue);
            bool isInt = value != int.MinValue;
            if (!isInt)
                value = 0;
            return isInt;
        }

        /// <summary>
        /// Whether the return value is an error result code.
        /// </summary>
        public bool IsReturnValueStdError()
        {
            int value;
            // False whenever the return value is not an integer; which codes count as failures is
            // decided by MethodResultCode.Failed.
            return HasIntegerReturnValue(out value) && MethodResultCode.Failed(value);
        }

        internal override XElement ToElement()
        {
            XElement e = ToElement("InvokeResponseData");
            // A null return value is left out and reads back as null.
            Xml.Set(e, "ReturnValue", ReturnValue);
            return e;
        }

        internal static InvokeResponseData FromElement(XElement e)
        {
            InvokeResponseData r = new InvokeResponseData();
            r.ReadFrom(e);
            r.ReturnValue = Xml.Text(e, "ReturnValue", null);
            return r;
        }
    }
}
