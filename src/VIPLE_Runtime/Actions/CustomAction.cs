/*
 * Node that calls a named custom action: the runtime runs its function, then jumps into a fresh
 * copy of the graph registered under CustomActionName and resumes at this node's successors when
 * the matching exit is reached.
 */
using System;
using System.Collections.Generic;

namespace VIPLE_Runtime.Actions
{
    [Serializable]
    public class CustomAction : ActionBase
    {
        protected Func<object, Stack<object>, Stack<object>, object> _customFunction;
        protected string _customActionName;
        public string CustomActionName {
            get {
                return _customActionName;
            }
        }

        public CustomAction(int actionID, Func<object, Stack<Object>, Stack<object>, object> customFunction, string customActionName) : base(actionID) {
            _customFunction = customFunction;
            _customActionName = customActionName;
        }

        /// <summary>
        /// The runtime discards the return value, so the function matters only for what it does to
        /// the input or the passed stacks.
        /// </summary>
        public object PerformFunction(object input, Stack<Object> customVariables, Stack<object> globalVariables) {
            return _customFunction(input, customVariables, globalVariables);
        }

        public override Object Clone() {
            return new CustomAction(ActionID, _customFunction, _customActionName);
        }
    }
}
