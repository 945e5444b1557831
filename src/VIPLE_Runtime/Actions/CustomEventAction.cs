/*
 * Event node tagged with a custom action name; reaching it starts one new thread per event handler
 * registered under that name, while the current thread carries on.
 */
using System;

namespace VIPLE_Runtime.Actions
{
    [Serializable]
    public class CustomEventAction : EventAction
    {
        private string _customActionName;
        public string CustomActionName {
            get {
                return _customActionName;
            }
        }

        public CustomEventAction(int actionID, string customActionName) : base(actionID) {
            _customActionName = customActionName;
        }

        public override Object Clone() {
            return new CustomEventAction(ActionID, _customActionName);
        }
    }
}
