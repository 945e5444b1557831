/*
 * Marker node with no behavior of its own; the runtime uses it to leave the innermost While loop.
 */
using System;

namespace VIPLE_Runtime.Actions
{
    [Serializable]
    public class BreakAction : ActionBase
    {
        public BreakAction(int actionID) : base(actionID) { }

        public override Object Clone() {
            return new BreakAction(ActionID);
        }
    }
}
