// Replacement for the outside library's SOAP fault mapping attribute, written from its callers.
using System;

namespace Autodesk.Social.Core.ExceptionHandling
{
    /// <summary>
    /// Maps an exception type, and the types derived from it, to the fault that a service call
    /// answers with; DefaultFault is the fault for exceptions that no mapping names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class SoapFaultExceptionHandlingAttribute : Attribute
    {
        public Type Exception { get; set; }

        public Type Fault { get; set; }

        public Type DefaultFault { get; set; }
    }
}
