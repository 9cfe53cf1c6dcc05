using System;
using System.Diagnostics;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Traces a line when a method is entered and one when it is left, the latter with the result
    /// given by SetResult. Meant for a using block.
    /// </summary>
    public class Footprint : IDisposable
    {
        private readonly string _method;
        private string _result = "";

        /// <summary>
        /// Without a method name, the calling method's is taken. The details are written after it.
        /// </summary>
        public Footprint(string method = null, params object[] details)
        {
            if (method == null)
            {
                var caller = new StackFrame(1).GetMethod();
                method = caller.DeclaringType?.Name + "." + caller.Name;
            }
            _method = method;
            Log.Verbose("> " + _method + "(" + string.Concat(details) + ")");
        }

        public void SetResult(object result)
        {
            _result = " = " + result;
        }

        public void Dispose()
        {
            Log.Verbose("< " + _method + _result);
        }
    }
}
