using System;

namespace VIPLE_Runtime.Actions
{
    /// <summary>
    /// Describes an event activity
    /// </summary>
    [Serializable]
    public class EventAction : ActionBase
    {
        /// <summary>
        /// The parameterized constructor for EventAction
        /// </summary>
        /// <param name="actionID">The ID of the activity</param>
        public EventAction(int actionID) : base(actionID)
        {

        }

        /// <summary>
        /// Create a copy of the EventAction
        /// </summary>
        /// <returns>A copy of the EventAction</returns>
        public override object Clone()
        {
            // Only the ID is carried over; the copy is freshly constructed and takes nothing else
            // set on this instance.
            return new EventAction(ActionID);
        }
    }

}
