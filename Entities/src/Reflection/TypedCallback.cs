/*
 * Turns a property getter or setter MethodInfo into an object-typed delegate that calls it
 * directly. The public methods use reflection to close a private generic helper over the owner and
 * value types, then invoke it once. The helper builds a strongly typed open-instance delegate and
 * wraps it in a lambda that casts from object.
 */
using Entities.Abstractions.Helper;
using System;
using System.Reflection;

using Serilog;

namespace Entities.Reflection
{
    public class TypedCallback
    {
        private static readonly ILogger _logger = Logger.GetLogger().ForContext<TypedCallback>();

        public static Func<object, object> MagicGetMethod(Type ownerType, MethodInfo method)
        {
            // MakeGenericMethod throws ArgumentException if ownerType is a value type, because of
            // the class constraint; Invoke wraps errors from the helper in
            // TargetInvocationException.
            return (Func<object, object>)typeof(TypedCallback).GetMethod("MagicMethodHelperGet", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(ownerType, method.ReturnType).Invoke(null, new object[] { method });
        }

        public static Action<object, object> MagicSetMethod(Type ownerType, MethodInfo method, Type propertyType)
        {
            return (Action<object, object>)typeof(TypedCallback).GetMethod("MagicMethodHelperSet", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(ownerType, propertyType).Invoke(null, new object[] { method });
        }

        private static Action<object, object> MagicMethodHelperSet<TTarget, TSetValue>(MethodInfo method) where TTarget : class
        {
            // Magically makes a "delegate"
            Delegate @delegate = Delegate.CreateDelegate(typeof(Action<TTarget, TSetValue>), method);
            Action<TTarget, TSetValue> converted = (Action<TTarget, TSetValue>)@delegate;
            // An InvalidCastException is logged and swallowed, so the caller sees no error and the
            // property keeps its old value. Unboxing null into a value-typed property throws
            // NullReferenceException instead, which is not caught.
            return (object target, object value) =>
            {
                try
                {
                    converted((TTarget)target, (TSetValue)value);
                }
                catch (InvalidCastException castException)
                {
                    _logger.Error($"TypedCallback.MagicMethodHelperSet(): castException: {castException}");
                }
            };
        }

        private static Func<object, object> MagicMethodHelperGet<TTarget, TReturn>(MethodInfo method) where TTarget : class
        {
            // Magically makes a "delegate", don't need to be casted. Is also cleaner...
            Delegate @delegate = Delegate.CreateDelegate(typeof(Func<TTarget, TReturn>), method);
            Func<TTarget, TReturn> converted = (Func<TTarget, TReturn>)@delegate;
            // No catch here: a wrong target type throws to the caller; value-type results are
            // boxed.
            return (object target) => converted((TTarget)target);
        }
    }
}
