/*
 * Base node of the action graph, holding an ID and a successor list; each subclass's Clone copies
 * the node but starts a new, empty successor list.
 */
using System;
using System.Collections.Generic;

namespace VIPLE_Runtime.Actions
{
    [Serializable]
    public abstract class ActionBase : ICloneable
    {
        public int ActionID;
        internal List<ActionBase> NextActions;

        public ActionBase(int actionID) {
            ActionID = actionID;
            NextActions = new List<ActionBase>();
        }

        public abstract Object Clone();
    }
}
