// Replacement for the outside library's exception interceptor, written from its callers.
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Castle.DynamicProxy;

namespace Autodesk.Social.Core.ExceptionHandling
{
    /// <summary>
    /// Turns an exception thrown by an intercepted call into FaultException&lt;Fault&gt;, with the
    /// fault that the called method's [SoapFaultExceptionHandling] lines name for it, else the
    /// class's: the mapping of the most derived exception type that the exception is, else the
    /// DefaultFault. An exception that nothing maps is thrown on unchanged.
    /// </summary>
    public class ExceptionInterceptor : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            try
            {
                invocation.Proceed();
            }
            catch (Exception ex)
            {
                Type fault = findFault(invocation.MethodInvocationTarget, ex.GetType())
                    ?? findFault(invocation.TargetType, ex.GetType());
                if (fault == null)
                    throw;
                Type faultException = typeof(FaultException<>).MakeGenericType(fault);
                throw (Exception)Activator.CreateInstance(faultException, Activator.CreateInstance(fault), new FaultReason(ex.Message));
            }
        }

        private static Type findFault(MemberInfo member, Type exceptionType)
        {
            var mappings = member.GetCustomAttributes(typeof(SoapFaultExceptionHandlingAttribute), true)
                .Cast<SoapFaultExceptionHandlingAttribute>().ToList();
            var mapping = mappings
                .Where(m => m.Exception != null && m.Fault != null && m.Exception.IsAssignableFrom(exceptionType))
                .OrderByDescending(m => depth(m.Exception))
                .FirstOrDefault();
            if (mapping != null)
                return mapping.Fault;
            return mappings.Select(m => m.DefaultFault).FirstOrDefault(f => f != null);
        }

        private static int depth(Type type)
        {
            int depth = 0;
            for (; type != null; type = type.BaseType)
                depth++;
            return depth;
        }
    }
}
