using System;

namespace VIPLE_Runtime.Actions
{
    /// <summary>
    /// Describes a merge activity
    /// </summary>
    [Serializable]
    public class MergeAction : ActionBase
    {
        /// <summary>
        /// The parameterized constructor for MergeAction
        /// </summary>
        /// <param name="actionID">The ID of the activity</param>
        public MergeAction(int actionID) : base(actionID)
        {

        }

        /// <summary>
        /// Create a copy of MergeAction
        /// </summary>
        /// <returns>A copy of MergeAction</returns>
        public override object Clone()
        {
            // Only the ID is carried over; the copy is freshly constructed and takes nothing else
            // set on this instance.
            return new MergeAction(ActionID);
        }
    }
}
