using System;
using System.Collections.Generic;

namespace VIPLE_Runtime.Actions
{
    /// <summary>
    /// Describes an activity from a service
    /// </summary>
    [Serializable]
    public class CustomServiceAction : CustomAction
    {
        /// <summary>
        /// A ServiceTemplate that describes the layout of the service
        /// </summary>
        public CustomServiceTemplate ServiceTemplate;

        /// <summary>
        /// The parameterized constructor for CustomServiceAction
        /// </summary>
        /// <param name="actionID">The ID of the activity</param>
        /// <param name="customFunction">The custom function to be executed in Simulation mode</param>
        /// <param name="customActionName">The name of activity</param>
        /// <param name="serviceTemplate">The service template that the service matches</param>
        public CustomServiceAction(int actionID,
                                     Func<object, Stack<object>, Stack<object>, object> customFunction,
                                     string customActionName, CustomServiceTemplate serviceTemplate)
                                    : base(actionID, customFunction, customActionName)
        {
            // The template is stored by reference, so every action built with the same template
            // sees any change made to it.
            ServiceTemplate = serviceTemplate;
        }

        /// <summary>
        /// Create a copy of the CustomServiceAction
        /// </summary>
        /// <returns>A copy of the CustomServiceAction</returns>
        public override object Clone()
        {
            // The copy keeps the same ID, function, name and template object; the template is
            // shared with the original, not duplicated.
            return new CustomServiceAction(ActionID, _customFunction, _customActionName, ServiceTemplate);
        }
    }
}
