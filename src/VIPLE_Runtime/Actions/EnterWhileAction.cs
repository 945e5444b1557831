using System;
using System.Collections.Generic;

namespace VIPLE_Runtime.Actions
{
    /// <summary>
    /// Describes an enter while activity
    /// </summary>
    [Serializable]
    public class EnterWhileAction : BasicAction
    {
        /// <summary>
        /// The parameterized constructor for WhileAction
        /// </summary>
        /// <param name="actionID">The ID of the activity</param>
        /// <param name="whileFunction">The while function for the activity</param>
        public EnterWhileAction(int actionID, Func<object, Stack<object>, Stack<object>, object> whileFunction)
            : base(actionID, whileFunction)
        {

        }

        /// <summary>
        /// Create a copy of the WhileAction
        /// </summary>
        /// <returns>A copy of the WhileAction</returns>
        public override object Clone()
        {
            // The copy shares the same while delegate as the original, so both evaluate the same
            // loop condition and any state that delegate captures.
            return new EnterWhileAction(ActionID, _activityFunction);
        }
    }
}
