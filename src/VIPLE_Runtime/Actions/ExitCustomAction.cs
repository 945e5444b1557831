using System;

namespace VIPLE_Runtime.Actions
{
    /// <summary>
    /// Represents an activity that ends a custom block
    /// </summary>
    [Serializable]
    public class ExitCustomAction : ActionBase
    {
        /// <summary>
        /// The parameterized constructor for ExitCustomAction
        /// </summary>
        /// <param name="actionID">The ID of the activity</param>
        public ExitCustomAction(int actionID) : base(actionID)
        {

        }

        /// <summary>
        /// Create a copy of the ExitCustomAction
        /// </summary>
        /// <returns>A copy of the ExitCustomAction</returns>
        public override object Clone()
        {
            // Only the ID is carried over; the copy is freshly constructed and takes nothing else
            // set on this instance.
            return new ExitCustomAction(ActionID);
        }
    }
}
