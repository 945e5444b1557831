using System;
using System.Collections.Generic;

namespace VIPLE_Runtime.Actions
{
    /// <summary>
    /// Describes a Switch activity
    /// </summary>
    [Serializable]
    public class SwitchAction : BasicAction
    {
        /// <summary>
        /// The amount of cases for the switch activity
        /// </summary>
        private int _choiceCount;

        /// <summary>
        /// Holds the lists of activities that are to be executed for every case of the switch activity
        /// </summary>
        internal List<ActionBase>[] SwitchNextActions;

        /// <summary>
        /// The parameterized constructor for SwitchAction
        /// </summary>
        /// <param name="actionID">The ID of the activity</param>
        /// <param name="switchFunc">The function to be executed for the switch activity</param>
        /// <param name="choiceCount">The amount of cases for the switch activity</param>
        public SwitchAction(int actionID, Func<object, Stack<object>, Stack<object>, object> switchFunc, int choiceCount)
            : base(actionID, switchFunc)
        {
            // Successors are kept per case in SwitchNextActions, not in the single NextActions
            // list.
            NextActions = null;
            _choiceCount = choiceCount;
            // A negative choiceCount makes this array allocation throw; zero gives a switch with
            // no cases.
            SwitchNextActions = new List<ActionBase>[choiceCount].Populate();
        }

        /// <summary>
        /// Create a copy of the SwitchAction
        /// </summary>
        /// <returns>A copy of the SwitchAction</returns>
        public override object Clone()
        {
            // The copy builds its case lists through its constructor, so successors added to
            // SwitchNextActions are not carried over.
            return new SwitchAction(ActionID, _activityFunction, _choiceCount);
        }
    }
}
