using System;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Helper
{
    public class StackHelper
    {
        /// <summary>
        /// Pop stack until a target object.
        /// If targetObject is not on the stack, throw exception.
        /// </summary>
        /// <typeparam name="T">Object type in the stack.</typeparam>
        /// <param name="stack">Stack reference.</param>
        /// <param name="targetObject">Target object in the stack.</param>
        /// <param name="customPop">For custom popping, e.g., for <see cref="TimeDirectiveStack"/>.</param>
        /// <param name="popTargetEntry">If true, pop the target object at the end.</param>
        /// <exception cref="InvalidOperationException">Invalid operations related to stack.</exception>
        public static void PopStackUntilTarget<T>(Stack<T> stack, T targetObject, Action customPop = null, bool popTargetEntry = true)
        {
            if (stack.Count == 0)
            {
                throw new InvalidOperationException("stack is empty");
            }

            // Contains uses the default equality comparer, while the loop below uses Equals. Both
            // agree for types that do not split the two.
            if (!stack.Contains(targetObject))
            {
                throw new InvalidOperationException("stack does not contain targetObject");
            }

            // customPop must remove exactly one entry from this same stack, or the Peek loop never
            // reaches the target.
            Action _popEntry = customPop ?? new Action(() => stack.Pop());

            var stackTop = stack.Peek();

            // Equals is called on the stack top, so a null entry on top throws.
            if (stackTop.Equals(targetObject))
            { //target group is on top, only pop it if requested

                if (popTargetEntry)
                    _popEntry();
            }
            else
            { //target group is not top, need popping

                while (!stackTop.Equals(targetObject))
                {
                    _popEntry();
                    stackTop = stack.Peek();
                }

                if (popTargetEntry)
                    _popEntry();
            }
        }
    }
}
