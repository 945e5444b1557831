/*
 * Holds what defines a custom service: typed input and state variable names, its function and its
 * named custom action graphs. The constructor copies each dictionary into a new one, so later
 * edits to the caller's dictionaries don't reach the template, while the getters hand out these
 * internal dictionaries directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using VIPLE_Runtime.Actions;

namespace VIPLE_Runtime
{
    [Serializable]
    public class CustomServiceTemplate
    {

        private Dictionary<string, Type> _inputVariables;
        private Dictionary<string, Type> _stateVariables;
        private Func<object, Stack<object>, Stack<object>, object> _customFunction;
        private Dictionary<string, ActionBase> _customActions;

        public CustomServiceTemplate(Dictionary<string, Type> inputVariables, Dictionary<string, Type> stateVariables, Func<object, Stack<object>, Stack<object>, object> customFunction, Dictionary<string, ActionBase> customActions) {
            _inputVariables = inputVariables.ToDictionary(entry => entry.Key, entry => entry.Value);
            _stateVariables = stateVariables.ToDictionary(entry => entry.Key, entry => entry.Value);
            _customFunction = customFunction;
            // A null dictionary makes ToDictionary throw ArgumentNullException; the graph heads
            // themselves are shared, not copied, and the runtime clones them on each call.
            _customActions = customActions.ToDictionary(entry => entry.Key, entry => entry.Value);
        }

        public Dictionary<string, Type> GetInputVariables() {
            return _inputVariables;
        }

        public Dictionary<string, Type> GetStateVariables() {
            return _stateVariables;
        }

        public Func<object, Stack<object>, Stack<object>, object> GetCustomFunction() {
            return _customFunction;
        }

        public Dictionary<string, ActionBase> GetCustomActions() {
            return _customActions;
        }
    }
}
