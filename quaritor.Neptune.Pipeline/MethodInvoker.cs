/*
 * Invokes a method by reflection and unwraps asynchronous results. A method returning Task is
 * awaited, and for Task<T> its Result is read back and returned. Any other return value, including
 * a ValueTask, is returned as produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace quaritor.Neptune.Pipeline
{
    public static class MethodInvoker
    {
        public static async Task<object> InvokeMethodAsync(object target, MethodInfo executeMethod, params object[] parameters)
        {
            // Type checking
            var targetType = target.GetType();
            if (executeMethod == null)
                throw new InvalidOperationException("ExecuteMethod not found processing for type '" + targetType.FullName + "'.");

            var paramTypes = executeMethod.GetParameters().Select(p => p.ParameterType).ToArray();
            var contextTypes = executeMethod.GetGenericArguments();
            
            var returnType = executeMethod.ReturnType;
            if (typeof(Task).IsAssignableFrom(returnType))
            {
                Task task =  (Task)executeMethod.Invoke(target, parameters);
                await task;
                // The declared return type decides this: a plain Task yields null after awaiting.
                if (returnType.IsGenericType)
                    return task.GetType().GetProperty("Result").GetValue(task);
                return null;
            }
            return executeMethod.Invoke(target, parameters);
        }
        
        /// <summary>
        /// Lists the declaring type's inheritance chain from the root down, for example
        /// "System.Object -&gt; A.Base -&gt; A.Derived".
        /// </summary>
        private static string DeclaringExecuteMethod(MethodInfo executeMethod)
        {
            var declaringType = executeMethod.DeclaringType;
            var parts = new List<string>();

            while (declaringType != null)
            {
                parts.Insert(0, declaringType.FullName);
                declaringType = declaringType.BaseType;
            }

            return string.Join(" -> ", parts);
        }
    }
}
