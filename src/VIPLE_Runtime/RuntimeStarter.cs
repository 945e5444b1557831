/*
 * Runs the action graphs built by ThreadBuilder, with one OS thread per active path. RunProgram
 * starts a thread for each top-level head; each thread walks its graph in ExecuteCommands, where
 * ExecuteNode acts on the node type and MoveToNext picks the successor, handing several successors
 * to new threads through SpawnThreads. Per-thread state lives in a thread-static ThreadLocalData,
 * whose stacks are copied into each spawned thread so that branches do not share stack structure.
 * StopProgram clears a flag that every thread checks before each node, and StartEventThread
 * launches handler threads for custom events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VIPLE_Runtime.Actions;

namespace VIPLE_Runtime
{
    public class RuntimeStarter
    {
        private ThreadBuilder _threadBuilder;
        private Action<object> _printLine;
        /// <summary>
        /// Object pushed as the bottom frame of GlobalVariables in every thread that would
        /// otherwise start without one.
        /// </summary>
        private object _trueGlobalVariables;

        /// <summary>
        /// ThreadStatic gives each thread its own copy; a thread that never assigned it, such as
        /// the one calling RunProgram, sees default values, and its stacks are created empty on
        /// first access.
        /// </summary>
        [ThreadStatic]
        private static ThreadLocalData _threadLocalData;

        /// <summary>
        /// Because this is a struct, assigning it copies references to the stacks rather than the
        /// stacks themselves, so SpawnThreads clones them explicitly. The lazy getters let a
        /// default value be used without setup.
        /// </summary>
        public struct ThreadLocalData
        {
            public ActionBase Head { get; set; }
            public object CurrentData { get; set; }
            /// <summary>
            /// ID of the action this thread came from, or -1 at a fresh start; JoinAction receives
            /// it along with each value.
            /// </summary>
            public int PreviousActionID { get; set; }

            private Stack<object> _customVariables;
            public Stack<object> CustomVariables {
                get {
                    if (_customVariables == null) {
                        _customVariables = new Stack<object>();
                    }
                    return _customVariables;
                }
                set {
                    _customVariables = value;
                }
            }

            private Stack<object> _globalVariables;
            public Stack<object> GlobalVariables {
                get {
                    if (_globalVariables == null) {
                        _globalVariables = new Stack<object>();
                    }
                    return _globalVariables;
                }
                set {
                    _globalVariables = value;
                }
            }

            /// <summary>
            /// Services currently entered, innermost on top; GetCustomActionThread resolves custom
            /// action names against the top service's template.
            /// </summary>
            private Stack<CustomServiceAction> _customServiceActions;
            public Stack<CustomServiceAction> CustomServiceActions {
                get {
                    if (_customServiceActions == null) {
                        _customServiceActions = new Stack<CustomServiceAction>();
                    }
                    return _customServiceActions;
                }
                set {
                    _customServiceActions = value;
                }
            }

            /// <summary>
            /// Return points for entered custom actions: the caller's ActionID and the successors
            /// to resume with once its ExitCustomAction is reached.
            /// </summary>
            private Stack<Tuple<int, List<ActionBase>>> _exitCustomActions;
            public Stack<Tuple<int, List<ActionBase>>> ExitCustomActions {
                get {
                    if (_exitCustomActions == null) {
                        _exitCustomActions = new Stack<Tuple<int, List<ActionBase>>>();
                    }
                    return _exitCustomActions;
                }
                set {
                    _exitCustomActions = value;
                }
            }

            /// <summary>
            /// While loops entered and not yet left, innermost on top; EndWhile pops one to jump
            /// back, while Break and a false condition pop one to leave.
            /// </summary>
            private Stack<EnterWhileAction> _enteredWhiles;
            public Stack<EnterWhileAction> EnteredWhiles {
                get {
                    if (_enteredWhiles == null) {
                        _enteredWhiles = new Stack<EnterWhileAction>();
                    }
                    return _enteredWhiles;
                }
                set {
                    _enteredWhiles = value;
                }
            }
        }

        public RuntimeStarter(ThreadBuilder threadBuilder, Action<Object> printError, object trueGlobalVariables) {
            _threadBuilder = threadBuilder;
            _printLine = printError;
            _trueGlobalVariables = trueGlobalVariables;
        }

        /// <summary>
        /// Cleared by StopProgram; threads test it only between nodes, so a node that is already
        /// running finishes first.
        /// </summary>
        bool _running;

        public void RunProgram() {
            _running = true;
            // On a thread that has not run ThreadStartPoint, each head starts with null current
            // data and only the global object on GlobalVariables; the threads are named Initial:1,
            // Initial:2 and so on.
            SpawnThreads(_threadBuilder.Threads, null, "Initial");
        }

        public void StopProgram() {
            _running = false;
        }

        /// <summary>
        /// A handler thread starts fresh: empty custom, service, exit and while stacks, the global
        /// object alone on GlobalVariables, and the given value as current data.
        /// </summary>
        public void StartEventThread(EventAction baseEvent, string handlerName, object initialValue) {
            Thread newThread = new Thread(ThreadStartPoint);
            newThread.Name = handlerName;
            var data = new ThreadLocalData {
                Head = baseEvent,
                PreviousActionID = -1,
                CurrentData = initialValue
            };
            data.GlobalVariables.Push(_trueGlobalVariables);
            newThread.Start(data);
        }

        private void ThreadStartPoint(object data) {
            // This must come first so that the rest of this thread's work reads the state it was
            // handed, not the default.
            _threadLocalData = (ThreadLocalData)data;
            ExecuteCommands(_threadLocalData.Head);
        }

        /// <summary>
        /// Starts one thread per action, each with copies of the caller's stacks so that pushes and
        /// pops in one branch don't affect its siblings; the copies still refer to the same
        /// variable objects.
        /// </summary>
        private void SpawnThreads(List<ActionBase> actions, ActionBase currentNode = null, string name = "", int actionID = -1) {
            Thread[] newThreads = new Thread[actions.Count];
            for (var i = 0; i < actions.Count; i++) {
                newThreads[i] = new Thread(ThreadStartPoint);
                // An empty name gives threads named just 1, 2 and so on; every call from
                // MoveToNext passes an empty name.
                if (!name.Equals("")) {
                    newThreads[i].Name = name + ":" + (i + 1);
                }
                else {
                    newThreads[i].Name = "" + (i + 1);
                }
                ThreadLocalData data = new ThreadLocalData {
                    Head = actions[i],
                    CurrentData = _threadLocalData.CurrentData,
                    CustomVariables = _threadLocalData.CustomVariables.CloneStack(),
                    GlobalVariables = _threadLocalData.GlobalVariables.CloneStack(),
                    CustomServiceActions = _threadLocalData.CustomServiceActions.CloneStack(),
                    ExitCustomActions = _threadLocalData.ExitCustomActions.CloneStack(),
                    EnteredWhiles = _threadLocalData.EnteredWhiles.CloneStack(),
                };
                // This is true only for threads spawned from a thread that never had globals, such
                // as the RunProgram caller.
                if (data.GlobalVariables.Count == 0) {
                    data.GlobalVariables.Push(_trueGlobalVariables);
                }
                // An explicit ID, passed when returning out of a custom action, wins over the
                // spawning node's own ID, so joins after the call see the calling action's ID.
                if (actionID == -1) {
                    data.PreviousActionID = currentNode == null ? -1 : currentNode.ActionID;
                }
                else {
                    data.PreviousActionID = actionID;
                }
                newThreads[i].Start(data);
            }
        }

        private void MyTestThread(object data) {
            _threadLocalData = (ThreadLocalData)data;
            _printLine(string.Format("Hello from thread {0}.", Thread.CurrentThread.Name));
        }

        /// <summary>
        /// Runs one thread's path until the current node becomes null; when ExecuteNode returns 1
        /// it has already chosen the next node or ended the thread, otherwise the node's
        /// NextActions decide.
        /// </summary>
        private void ExecuteCommands(object head) {
            var currentNode = head as ActionBase;
            if (head == null) {
                throw new ArgumentException("Illegal argument passed to ExecuteCommands.");
            }
            while (currentNode != null) {
                if (!_running) {
                    Console.WriteLine("Tried to execute an action after the program was stopped.");
                    return;
                }
                if (ExecuteNode(ref currentNode) != 1) {
                    MoveToNext(ref currentNode, currentNode.NextActions);
                }
            }
        }

        /// <summary>
        /// Performs one node by its type, with the first matching test winning. Returns 1 if
        /// currentNode has already been set (to a successor, a loop head, or null to end the
        /// thread), or 0 to let the caller follow NextActions.
        /// </summary>
        private int ExecuteNode(ref ActionBase currentNode, bool inWhile=false) {
            if (currentNode is JoinAction) {
                // A null result ends this thread; a non-null result becomes the current data and
                // execution continues past the join.
                var outputValue = (currentNode as JoinAction).EnqueueValue(_threadLocalData.PreviousActionID, _threadLocalData.CurrentData);
                if (outputValue != null) {
                    _threadLocalData.CurrentData = outputValue;
                }
                else {
                    Console.WriteLine("Dying after receiving value into join queue from activity {0}.", _threadLocalData.PreviousActionID);
                    currentNode = null;
                    return 1;
                }
            }
            else {
                if (currentNode is CustomServiceAction) {
                    CustomServiceAction serviceNode = currentNode as CustomServiceAction;
                    serviceNode.PerformFunction(_threadLocalData.CurrentData, _threadLocalData.CustomVariables, _threadLocalData.GlobalVariables);
                    // Clones the service's graph for this custom action, so each call gets its own
                    // JoinAction and MergeAction instances; a missing name throws
                    // KeyNotFoundException.
                    ActionBase nextCustomAction = ThreadBuilder.CloneCustomActionThread(serviceNode.ServiceTemplate.GetCustomActions()[serviceNode.CustomActionName]);
                    // Saving the return point before entering lets ExitCustomAction resume at this
                    // node's successors.
                    _threadLocalData.ExitCustomActions.Push(Tuple.Create(serviceNode.ActionID, serviceNode.NextActions));
                    // Pushed so that nested custom actions resolve against this service's
                    // template.
                    _threadLocalData.CustomServiceActions.Push(serviceNode);
                    MoveToNext(ref currentNode, new List<ActionBase>() { nextCustomAction });
                    return 1;
                }
                else if (currentNode is CustomAction) {
                    CustomAction actionNode = currentNode as CustomAction;
                    actionNode.PerformFunction(_threadLocalData.CurrentData, _threadLocalData.CustomVariables, _threadLocalData.GlobalVariables);
                    // Outside any service the globally registered graph is used; inside one, the
                    // innermost service's template is used.
                    ActionBase nextCustomAction = _threadBuilder.GetCustomActionThread(actionNode.CustomActionName, _threadLocalData.CustomServiceActions);
                    _threadLocalData.ExitCustomActions.Push(Tuple.Create(actionNode.ActionID, actionNode.NextActions));
                    MoveToNext(ref currentNode, new List<ActionBase>() { nextCustomAction });
                    return 1;
                }
                else if (currentNode is ExitCustomAction) {
                    // Requires a matching entry pushed by a CustomAction or CustomServiceAction,
                    // since Stack.Pop on an empty stack throws InvalidOperationException; one
                    // CustomVariables frame is dropped as well.
                    var customAction = _threadLocalData.ExitCustomActions.Pop();
                    _threadLocalData.CustomVariables.Pop();
                    // Only a service entry pushed by the same call is removed, matched by
                    // ActionID; a plain CustomAction leaves the service stack alone.
                    if (_threadLocalData.CustomServiceActions.Count > 0 && _threadLocalData.CustomServiceActions.Peek().ActionID == customAction.Item1) {
                        _threadLocalData.CustomServiceActions.Pop();
                    }
                    // Passing the caller's ID makes the successors see it as the previous action,
                    // e.g. a join after the call receives the caller's ID rather than the exit
                    // node's.
                    MoveToNext(ref currentNode, customAction.Item2, "", customAction.Item1);
                    return 1;
                }
                else if (currentNode is CustomEventAction) {
                    string customActionName = (currentNode as CustomEventAction).CustomActionName;
                    // A null list means no handlers and starts nothing; either way this thread
                    // continues to NextActions with its data unchanged.
                    List<EventAction> customEvents = _threadBuilder.GetCustomEvents(customActionName);
                    if (customEvents != null) {
                        foreach (var customEvent in customEvents) {
                            StartEventThread(customEvent, customActionName + " event handler", _threadLocalData.CurrentData);
                        }
                    }
                }
                else if (currentNode is EnterWhileAction) {
                    EnterWhileAction whileAction = currentNode as EnterWhileAction;
                    // Pushed before testing, so that a true result leaves the loop recorded for
                    // EndWhile and Break.
                    _threadLocalData.EnteredWhiles.Push(whileAction);
                    var result = whileAction.PerformFunction(_threadLocalData.CurrentData, _threadLocalData.CustomVariables, _threadLocalData.GlobalVariables);
                    // The function returns null to end the thread, true to run the body through
                    // NextActions, or false to skip past the matching EndWhile; any other value
                    // makes the cast throw.
                    if (result == null) {
                        currentNode = null;
                        return 1;
                    }
                    else if ((bool)result) {
                        return 0;
                    }
                    else {
                        _threadLocalData.EnteredWhiles.Pop();
                        return ExitWhile(ref currentNode);
                    }
                }
                else if (currentNode is EndWhileAction) {
                    if (_threadLocalData.EnteredWhiles.Count == 0) {
                        _printLine("Reached an EndWhile with no While to jump back to.");
                        // With no loop to return to, the EndWhile acts as a plain node and
                        // execution continues to its NextActions.
                        return 0;
                    }
                    // Jumps back to the EnterWhileAction, which pushes itself again and re-tests,
                    // so the stack holds one entry per loop being run.
                    currentNode = _threadLocalData.EnteredWhiles.Pop();
                    return 1;
                }
                else if (currentNode is BreakAction) {
                    if (_threadLocalData.EnteredWhiles.Count == 0) {
                        _printLine("Reached a Break outside of a While loop (ignoring Break).");
                        return 0;
                    }
                    _threadLocalData.EnteredWhiles.Pop();
                    return ExitWhile(ref currentNode);
                }
                else if (currentNode is SwitchAction) {
                    SwitchAction switchAction = currentNode as SwitchAction;
                    // The function returns null to end the thread, or a boxed int that picks an
                    // entry of SwitchNextActions; an index out of range throws
                    // IndexOutOfRangeException.
                    var switchI = switchAction.PerformFunction(_threadLocalData.CurrentData, _threadLocalData.CustomVariables, _threadLocalData.GlobalVariables);
                    if (switchI == null) {
                        currentNode = null;
                        return 1;
                    }
                    int switchIdx = (int) switchI;
                    MoveToNext(ref currentNode, switchAction.SwitchNextActions[switchIdx]);
                    return 1;
                }
                else if (!(currentNode is EventAction) && currentNode is BasicAction) {
                    BasicAction actNode = currentNode as BasicAction;
                    _threadLocalData.CurrentData = actNode.PerformFunction(_threadLocalData.CurrentData, _threadLocalData.CustomVariables, _threadLocalData.GlobalVariables);
                }
            }
            return 0;
        }

        /// <summary>
        /// Walks forward from currentNode along the first successor (branch 0 for a SwitchAction)
        /// to the EndWhile matching the loop being left, counting nested whiles. E.g. for While A,
        /// While B, EndWhile B, EndWhile A: B raises the count to 1, EndWhile B drops it to 0, and
        /// EndWhile A is the match. Returns 0 with currentNode on that EndWhile so the caller
        /// continues after the loop, or 1 with null if none is found.
        /// </summary>
        private int ExitWhile(ref ActionBase currentNode) {
            int count = 0;
            List<ActionBase> nextInWhile = (currentNode is SwitchAction) ? (currentNode as SwitchAction).SwitchNextActions[0] : currentNode.NextActions;
            while (nextInWhile?.Count > 0) {
                currentNode = nextInWhile[0];
                if (currentNode is EnterWhileAction) {
                    count++;
                } else if (currentNode is EndWhileAction) {
                    if (count == 0) {
                        return 0;
                    }
                    else {
                        count--;
                    }
                }
                nextInWhile = (currentNode is SwitchAction) ? (currentNode as SwitchAction).SwitchNextActions[0] : currentNode.NextActions;
            }
            _printLine("Unable to find EndWhile. All threads out of a While should terminate in an EndWhile.");
            // Kill myself.
            currentNode = null;
            return 1;
        }

        /// <summary>
        /// One successor keeps this thread going and records the node just left (or actionID) as
        /// previous; several successors are each handed to a new thread and this thread ends; no
        /// successor ends the thread.
        /// </summary>
        private void MoveToNext(ref ActionBase currentNode, List<ActionBase> nextActivities, string spawnName = "", int actionID = -1) {
            // Do all this stuff if we have multiple next-actions.
            if (nextActivities.Count > 1) {
                // SpawnThreads reads currentNode before it is cleared, to set the new threads'
                // previous ID.
                SpawnThreads(nextActivities, currentNode, spawnName, actionID);
                currentNode = null;
            }
            // If we just have 1 next-action, do this.
            else if (nextActivities.Count == 1) {
                if (actionID != -1) {
                    _threadLocalData.PreviousActionID = actionID;
                }
                else {
                    _threadLocalData.PreviousActionID = currentNode.ActionID;
                }
                currentNode = nextActivities[0];
            }
            // No more activity after this one. Thread will die.
            else {
                currentNode = null;
            }
        }

        public static void Test() {
            Console.WriteLine("Hello from VIPLE_Runtime!");
        }

    }
}
