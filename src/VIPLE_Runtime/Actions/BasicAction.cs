/*
 * Graph node wrapping a function that takes the current data plus the custom and global variable
 * stacks; the runtime stores the returned value as the thread's new current data.
 */
using System;
using System.Collections.Generic;

namespace VIPLE_Runtime.Actions
{
    [Serializable]
    public class BasicAction : ActionBase
    {
        protected Func<object, Stack<object>, Stack<object>, object> _activityFunction;

        public BasicAction(int actionID, Func<object, Stack<Object>, Stack<object>, object> activityFunction) : base(actionID) {
            _activityFunction = activityFunction;
        }

        public object PerformFunction(object input, Stack<Object> customVariables, Stack<object> globalVariables) {
            return _activityFunction(input, customVariables, globalVariables);
        }

        public override Object Clone() {
            // The clone shares the same delegate; its successors are relinked by ThreadBuilder's
            // graph copy, not here.
            return new BasicAction(ActionID, _activityFunction);
        }
    }
}
