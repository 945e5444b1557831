using System;

namespace VIPLE_Runtime.Actions
{
    /// <summary>
    /// Describes an end while loop activity
    /// </summary>
    [Serializable]
    public class EndWhileAction : ActionBase
    {
        /// <summary>
        /// The parameterized constructor for EndWhileAction
        /// </summary>
        /// <param name="actionID">The ID of the activity</param>
        public EndWhileAction(int actionID) : base(actionID)
        {

        }

        /// <summary>
        /// Create a copy of the EndWhileAction
        /// </summary>
        /// <returns>A copy of the EndWhileAction</returns>
        public override object Clone()
        {
            // Only the ID is carried over; the copy is freshly constructed, so nothing set on this
            // instance after construction comes along.
            return new EndWhileAction(ActionID);
        }
    }
}
