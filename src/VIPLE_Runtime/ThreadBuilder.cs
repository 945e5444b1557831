/*
 * Builds and copies action graphs. It keeps the top-level thread heads, custom action graphs by
 * name and event handlers by custom action name, and links nodes through AddNextAction, which
 * keeps one instance per MergeAction or JoinAction ID so every incoming branch reaches the same
 * node. RecursivelyAddNexts relies on that to deep-copy a graph with a fresh builder, cloning each
 * node once and reusing the copy where branches meet; RuntimeStarter asks for such a copy each
 * time a custom action is entered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VIPLE_Runtime.Actions;

namespace VIPLE_Runtime
{
    public class ThreadBuilder
    {
        /// <summary>
        /// Every MergeAction and JoinAction linked through this builder, looked up by ActionID so
        /// that one instance is shared.
        /// </summary>
        private List<JoinAction> _joins;
        private List<MergeAction> _merges;

        /// <summary>
        /// Head of each independent top-level thread; RunProgram starts one thread per entry.
        /// </summary>
        private List<ActionBase> _threads;
        public List<ActionBase> Threads {
            get {
                return _threads;
            }
        }

        private Dictionary<string, ActionBase> _customActions;
        private Dictionary<string, List<EventAction>> _customEvents;

        public ThreadBuilder() {
            _joins = new List<JoinAction>();
            _merges = new List<MergeAction>();
            _threads = new List<ActionBase>();
            _customActions = new Dictionary<string, ActionBase>();
            _customEvents = new Dictionary<string, List<EventAction>>();
        }

        public void CreateNewThread(ActionBase action) {
            _threads.Add(action);
        }

        public void RegisterCustomActionThread(string customActionName, ActionBase inputAction) {
            // Registering a name again replaces the earlier graph.
            _customActions[customActionName] = inputAction;
        }

        public bool CustomActionRegistered(string customActionName) {
            return _customActions.ContainsKey(customActionName);
        }

        public void RegisterCustomEventThread(string customActionName, EventAction customEvent) {
            if (!_customEvents.ContainsKey(customActionName)) {
                _customEvents[customActionName] = new List<EventAction>();
            }
            _customEvents[customActionName].Add(customEvent);
        }

        /// <summary>
        /// Returns null when nothing was registered under the name, since TryGetValue leaves value
        /// at its default.
        /// </summary>
        public List<EventAction> GetCustomEvents(string customActionName) {
            List<EventAction> value;
            _customEvents.TryGetValue(customActionName, out value);
            return value;
        }

        // Returns false if next exists.
        public bool AddNextAction(ActionBase currentAction, ActionBase nextAction, int switchIndex = -1) {
            // A switchIndex other than -1 requires currentAction to be a SwitchAction, whose
            // branch list at that index receives the node.
            SwitchAction currentSwitchAction = (switchIndex == -1) ? null : currentAction as SwitchAction;
            // If the next action is a merge, handle it like one.
            if (nextAction is MergeAction) {
                var commonMerges = _merges.Where(mergeAction => mergeAction.ActionID == nextAction.ActionID);
                // The stored instance is linked instead of nextAction, so the caller's copy is
                // dropped and false tells it not to walk past this node again; Single sees one
                // match because an ID is only stored when absent.
                if (commonMerges.Count() != 0) {
                    // There is already another branch going into this merge.
                    if (switchIndex == -1) {
                        currentAction.NextActions.Add(commonMerges.Single());
                    }
                    else {
                        currentSwitchAction.SwitchNextActions[switchIndex].Add(commonMerges.Single());
                    }
                    return false;
                }
                else {
                    // First branch into this merge: it is remembered so that later branches with
                    // the same ID link to this instance.
                    _merges.Add(nextAction as MergeAction);
                    if (switchIndex == -1) {
                        currentAction.NextActions.Add(nextAction);
                    }
                    else {
                        currentSwitchAction.SwitchNextActions[switchIndex].Add(nextAction);
                    }
                    return true;
                }
            }
            // If the next action is a join, handle it like one.
            else if (nextAction is JoinAction) {
                // Same sharing rule as for merges, so all branches into a join reach one
                // JoinAction instance.
                var commonJoins = _joins.Where(joinAction => joinAction.ActionID == nextAction.ActionID);
                if (commonJoins.Count() != 0) {
                    // There is already another branch going into this join.
                    if (switchIndex == -1) {
                        currentAction.NextActions.Add(commonJoins.Single());
                    }
                    else {
                        currentSwitchAction.SwitchNextActions[switchIndex].Add(commonJoins.Single());
                    }
                    return false;
                }
                else {
                    _joins.Add(nextAction as JoinAction);
                    if (switchIndex == -1) {
                        currentAction.NextActions.Add(nextAction);
                    }
                    else {
                        currentSwitchAction.SwitchNextActions[switchIndex].Add(nextAction);
                    }
                    return true;
                }
            }
            // Otherwise just add it to the list.
            else {
                if (switchIndex == -1) {
                    currentAction.NextActions.Add(nextAction);
                }
                else {
                    currentSwitchAction.SwitchNextActions[switchIndex].Add(nextAction);
                }
                return true;
            }
        }

        /// <summary>
        /// Picks the graph from the innermost entered service's template when one is entered, else
        /// from this builder's registry, and returns a deep copy; an unknown name throws
        /// KeyNotFoundException.
        /// </summary>
        public ActionBase GetCustomActionThread(string customActionName, Stack<CustomServiceAction> serviceActions) {
            ActionBase actionThread;
            if (serviceActions.Count == 0) {
                actionThread = _customActions[customActionName];
            }
            else {
                actionThread = serviceActions.Peek().ServiceTemplate.GetCustomActions()[customActionName];
            }

            // A fresh builder keeps merge and join sharing local to this copy, so each call gets
            // new instances not linked to other calls or to the original.
            ThreadBuilder tempBuilder = new ThreadBuilder();
            var clonedAction = (ActionBase)actionThread.Clone();
            RecursivelyAddNexts(tempBuilder, clonedAction, actionThread);
            return clonedAction;
        }

        /// <summary>
        /// Same deep copy as GetCustomActionThread, for a graph head already in hand, such as a
        /// service template's.
        /// </summary>
        public static ActionBase CloneCustomActionThread(ActionBase initialAction) {
            ThreadBuilder tempBuilder = new ThreadBuilder();
            var clonedAction = (ActionBase)initialAction.Clone();
            RecursivelyAddNexts(tempBuilder, clonedAction, initialAction);
            return clonedAction;
        }

        public Dictionary<string, ActionBase> GetCustomActions() {
            return _customActions;
        }

        /// <summary>
        /// Clones each successor of originalAction, links it under clonedAction (per branch for a
        /// SwitchAction), and recurses only when AddNextAction reports a new node. E.g. with A→J
        /// and B→J, J is cloned and walked from A, while from B the existing copy is linked and the
        /// walk stops.
        /// </summary>
        private static void RecursivelyAddNexts(ThreadBuilder builder, ActionBase clonedAction, ActionBase originalAction) {
            if (originalAction is SwitchAction) {
                SwitchAction originalSwitch = originalAction as SwitchAction;
                for (int i = 0; i < originalSwitch.SwitchNextActions.Length; i++) {
                    foreach (var originalNextInSwitch in originalSwitch.SwitchNextActions[i]) {
                        var nextInSwitch = (ActionBase)originalNextInSwitch.Clone();
                        bool result = builder.AddNextAction(clonedAction, nextInSwitch, i);
                        if (result) {
                            RecursivelyAddNexts(builder, nextInSwitch, originalNextInSwitch);
                        }
                    }
                }
            }
            else { 
                foreach (var originalNext in originalAction.NextActions) {
                    var nextAction = (ActionBase)originalNext.Clone();
                    bool result = builder.AddNextAction(clonedAction, nextAction, -1);
                    if (result) {
                        RecursivelyAddNexts(builder, nextAction, originalNext);
                    }
                }
            }
        }
    }
}
