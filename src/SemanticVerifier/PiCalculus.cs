/*
 * Models a visual program as a graph of pi-calculus units joined by channels, and analyses that
 * graph in two ways. ThreadSafetyVerifier walks the graph one level at a time from the heads and
 * treats all units at the same level as concurrent. It passes per-variable bit sets forward and
 * reports a variable that two threads touch. SemanticLogicVerifier runs the graph step by step
 * through supplied expression evaluators, checks rule lines of precondition, postcondition,
 * message and optional key, and can also generate such lines. Both depend on the model's
 * Variables, whose key order fixes each variable's bit index, and channel IDs come from a static
 * counter that ResetIDs clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using VIPLE_Runtime;

namespace SemanticVerifier {
    /// <summary>
    /// Holds the translated model: the declared variables with their types, and the head units
    /// where each thread or event starts. The nested verifiers write values, queues and bit sets
    /// onto these units and channels in place, so a model keeps that run state after a check.
    /// </summary>
    public class PiCalculus {
        // Types of activities used in the parallel model. The integers are useful to avoid overhead
        // from built-in enums, and are based on how they are created in the GUI. Because of how
        // Variable and Calculate share the process shape, they are only distinguished as a 0 or 1.
        public const short Unused = -2;
        /// <summary>
        /// NoType is the Type of a new unit; the rule generator also passes it as a condition index
        /// to ask for rule lines instead of raw values.
        /// </summary>
        public const short NoType = -1;
        public const short Variable = 0;
        public const short Calculate = 1;
        public const short Data = 2;
        /// <summary>
        /// Joins wait for a value on every input channel before going on, while Merges go on with
        /// whichever input delivered.
        /// </summary>
        public const short Join = 3;
        public const short Merge = 4;
        public const short If = 5;
        public const short Switch = 6;
        public const short While = 7;
        public const short Break = 8;
        public const short EndWhile = 9;
        /// <summary>
        /// KeyPressEvent units are heads whose Value holds a key; the logic verifier sets them
        /// apart from the other heads and matches keys lowercased.
        /// </summary>
        public const short KeyPressEvent = 10;

        // The variables names and data types of the variables.
        internal Dictionary<string, Type> Variables { get; }

        // The "beginning" of each individual thread that should start the Pi-Calculus.
        internal List<PiCalculusUnit> Heads { get; }

        public PiCalculus(Dictionary<string, Type> variables, List<PiCalculusUnit> heads) {
            // The variable dictionary is copied, so later changes to the caller's dictionary do
            // not change this model's variables; the heads list is kept by reference.
            Variables = new Dictionary<string, Type>(variables);
            Heads = heads;
        }

        /// <summary>
        /// This method resets the ID counter that tags channels. It is needed for models that are verified
        /// and then used to run another model.
        /// </summary>
        public static void ResetIDs() {
            // Every model draws channel IDs from this one static counter, so without a reset a
            // second model's channels continue numbering where the first stopped; the IDs only
            // affect printed output.
            PiCalculusChannel._nextID = 0;
        }

        // This method is used for debugging to verify that the parallel model was translated into the
        // Pi-Calculus properly; it calls a helper because the translation is also recursive.
        public override string ToString() {
            // These lists are shared by the whole recursive walk so that each Join and Merge is
            // printed once, even when several inputs or a loop reach it again.
            List<PiCalculusUnit> handledJoins = new List<PiCalculusUnit>();
            List<PiCalculusUnit> handledMerges = new List<PiCalculusUnit>();
            StringBuilder output = new StringBuilder();
            ToStringHelper(output, Heads, handledJoins, handledMerges);
            return output.ToString();
        }

        /// <summary>
        /// Prints one level of units per call, then recurses on the distinct successors of that
        /// level, and stops at an empty level. Each unit's line is an input prefix, an action and
        /// outputs on its channels. For example, a Variable unit storing into count with incoming
        /// channel 3 and outgoing channel 4 prints "a3(x).count = x.a4&lt;x&gt;".
        /// </summary>
        private void ToStringHelper(StringBuilder builder, List<PiCalculusUnit> currentUnits, List<PiCalculusUnit> handledJoins, List<PiCalculusUnit> handledMerges) {
            if (currentUnits.Count == 0) {
                return;
            }

            List<PiCalculusUnit> nextUnits = new List<PiCalculusUnit>();
            foreach (PiCalculusUnit unit in currentUnits) {
                // Units with a single incoming channel print a plain input on it.
                if (unit.Previous != null) {
                    builder.Append(String.Format("a{0}(x).", unit.Previous._id));
                } else if (unit.MergePrevious != null && unit.MergePrevious.Count > 0) {
                    if (handledMerges.Contains(unit))
                        continue;

                    // A merge is shown as a replicated input on its first incoming channel only.
                    // It is skipped on later visits, so a loop back into it does not print it
                    // again.
                    builder.Append(String.Format("!a{0}(x).", unit.MergePrevious[0]._id));
                    handledMerges.Add(unit);
                } else if (unit.JoinPrevious != null) {
                    if (handledJoins.Contains(unit))
                        continue;

                    // A join reads one value per input channel, naming them x0, x1 and so on.
                    // JoinPrevious is indexed by key here, so its keys are expected to run from 0
                    // to Count-1.
                    for (int i = 0; i < unit.JoinPrevious.Count; i++) {
                        builder.Append(String.Format("a{0}(x{1}).", unit.JoinPrevious[i]._id, i));
                    }
                    handledJoins.Add(unit);
                }

                // τ is the silent action for any type not given its own text below, such as While
                // or Break; If, Switch and Merge print no action at all.
                var question = "τ.";
                if (unit.Type != If && unit.Type != Switch && unit.Type != Merge) {
                    if (unit.Type == Join) {
                        // A join rebuilds x as pairs of the names in its Value list and the values
                        // just received, for example "x = {(a, x0), (b, x1)}.".
                        question = "x = {";
                        for (int i = 0; i < unit.JoinPrevious.Count; i++) {
                            if (i != 0)
                                question += ", ";
                            question += $"({((List<string>) unit.Value)[i]}, x{i})";
                        }
                        question += "}.";
                    } else if (unit.Type == Data) {
                        question = "x = {0}.";
                    } else if (unit.Type == Calculate) {
                        question = "x = Compute({0}).";
                    } else if (unit.Type == Variable) {
                        question = "{0} = x.";
                    } else if (unit.Type == KeyPressEvent) {
                        question = "!KeyPress({0}).";
                    }

                    if (unit.Type != Join) {
                        // The Join text is already complete, while every other text is a format
                        // string filled with the unit's Value; the τ default ignores it.
                        builder.Append(String.Format(question, unit.Value));
                    } else {
                        builder.Append(question);
                    }
                }

                if (unit.Type != If && unit.Type != Switch) {
                    if (unit.Next != null) {
                        foreach (PiCalculusChannel nextChannel in unit.Next) {
                            builder.Append(String.Format("a{0}<x>.", nextChannel._id));
                        }
                        // Drops the dot after the last output so the line ends the process.
                        builder.Remove(builder.Length - 1, 1);
                        builder.AppendLine();
                        foreach (PiCalculusChannel nextChannel in unit.Next) {
                            // Successors are added without duplicates, so a unit fed by several
                            // units of this level is printed once in the next level.
                            if (!nextUnits.Contains(nextChannel.Outgoing)) {
                                nextUnits.Add(nextChannel.Outgoing);
                            }
                        }
                    }
                } else {
                    // Each branch key indexes the condition list in Value: key 0 prints "if",
                    // other keys "else if" and key -1 "else", all on one line. For an If with
                    // Value ["x > 0", "x < 0"] and keys 0, 1 and -1 in that order, the line reads
                    // "if x > 0 then … else if x < 0 then … else …".
                    foreach (KeyValuePair<int, List<PiCalculusChannel>> ifSwitchNext in unit.IfSwitchNext) {
                        if (ifSwitchNext.Key == -1) {
                            question = "else ";
                            builder.Append(question);
                        } else {
                            if (unit.Type == If) {
                                question = "if {0} then ";
                            } else if (unit.Type == Switch) {
                                question = "if x == {0} then ";
                            }

                            if (ifSwitchNext.Key != 0) {
                                question = "else " + question;
                            }
                            builder.Append(String.Format(question, ((List<string>) unit.Value)[ifSwitchNext.Key]));
                        }

                        foreach (PiCalculusChannel nextChannel in ifSwitchNext.Value) {
                            builder.Append(String.Format("a{0}<x>.", nextChannel._id));
                        }
                        builder.Remove(builder.Length - 1, 1);
                        builder.Append(' ');
                        foreach (PiCalculusChannel nextChannel in ifSwitchNext.Value) {
                            if (!nextUnits.Contains(nextChannel.Outgoing)) {
                                nextUnits.Add(nextChannel.Outgoing);
                            }
                        }
                    }
                    builder.AppendLine();
                }
            }
            ToStringHelper(builder, nextUnits, handledJoins, handledMerges);
        }

        /// <summary>
        /// One activity of the model. Its Type decides how Value, the outgoing channels and the
        /// incoming channels are read, and the verifiers store their working data on it: variable
        /// bits, loop-condition status and closeness.
        /// </summary>
        public class PiCalculusUnit {
            // This ID is useful when printing out Pi-Calculus to verify it's correct and for debugging.
            public int ID;

            // The type of the unit determines what value is stored in Value. Check the module
            // that translated the parallel model to the Pi-Calculus for details on which type uses which value.
            public short Type = NoType;

            // The value of the unit is used for several reasons. It can be an expression (e.g., if statements),
            // a variable name (or list of channel IDs for a join), or it can store data that
            // needs to be sent in an event (or along a channel).
            public Object Value;

            /// <summary>
            /// Outgoing channels for every type except If and Switch. Those list theirs in
            /// IfSwitchNext by branch key, which is the index of the condition in Value, or -1 for
            /// the else or default branch.
            /// </summary>
            public List<PiCalculusChannel> Next;
            public Dictionary<int, List<PiCalculusChannel>> IfSwitchNext;

            // Only one of these is used depending on what this unit's type is:
            // Previous is every type other than Merge and Join
            public PiCalculusChannel Previous;

            // Used for Merge types.
            public List<PiCalculusChannel> MergePrevious;

            // Used for Join types.
            public Dictionary<int, PiCalculusChannel> JoinPrevious;

            /// <summary>
            /// SemanticLogicVerifier.Verify copies this flag into IsLoopCondition for each If that
            /// DetectLoops finds. It also sets LoopConditionIndex to the branch key from which that
            /// loop's Merge is reached again; for other units the index stays Unused.
            /// </summary>
            public bool CanBeLoopCondition = true;
            public int LoopConditionIndex = Unused;

            /// <summary>
            /// Bit sets indexed by each variable's position in the verifier's name list and filled
            /// in by ThreadSafetyVerifier. Unavailable holds variables that another thread has
            /// used, and Owned holds those this thread has used. Verify sets Available to all true
            /// on the heads.
            /// </summary>
            public BitArray Available;
            public BitArray Unavailable;
            public BitArray Owned;
            /// <summary>
            /// When IsLoopCondition is set, the logic verifier tracks BooleanCloseness, the last
            /// measured gap between the loop condition's operands, which must shrink on each pass.
            /// </summary>
            public bool IsLoopCondition;
            public double BooleanCloseness;

            private PiCalculusUnit() { }

            public PiCalculusUnit(int id) {
                ID = id;
            }
        }

        /// <summary>
        /// A directed link that also carries the value passed along it during a logic run. For a
        /// channel into a Join, Value holds a Queue of pending values, or the joined dictionary
        /// once the join fires; while the dictionary is there, the queue is kept in BackupValue.
        /// </summary>
        public class PiCalculusChannel {
            // Used for outputting Pi-Calculus (doesn't affect functionality).
            internal static int _nextID = 0;
            internal int _id;

            /// <summary>
            /// Incoming is the sending unit and Outgoing the receiving one; every walk in this code
            /// moves along Outgoing.
            /// </summary>
            public PiCalculusUnit Incoming;
            public PiCalculusUnit Outgoing;
            public Object Value;

            public Object BackupValue;

            public PiCalculusChannel() {
                // Each new channel takes the next number from the shared counter, so IDs stay
                // distinct only until ResetIDs.
                _id = _nextID++;
            }

            /// <summary>
            /// Copies only the ID and the target unit; the copy's Incoming, Value and BackupValue
            /// start as null.
            /// </summary>
            public PiCalculusChannel(PiCalculusChannel channel) {
                _id = channel._id;
                Outgoing = channel.Outgoing;
            }
        }

        /// <summary>
        /// Checks shared-variable use between threads by walking the model one level at a time from
        /// the heads, with all units at the same level treated as running together. It reports to
        /// the console the first variable that two units of a level both use, or that a unit uses
        /// after another thread marked it unavailable.
        /// </summary>
        public class ThreadSafetyVerifier {
            private PiCalculus _piCalculus;
            /// <summary>
            /// These lists belong to the instance, so a Join or Merge first reached during one
            /// Verify call still counts as handled in a later call on the same verifier.
            /// </summary>
            private List<PiCalculusUnit> handledJoins = new List<PiCalculusUnit>();
            private List<PiCalculusUnit> handledMerges = new List<PiCalculusUnit>();

            private int _variableCount;
            /// <summary>
            /// The order of these names fixes each variable's bit position in every BitArray the
            /// verifier builds.
            /// </summary>
            private List<String> _variableNames;
            public ThreadSafetyVerifier(PiCalculus piCalculus) {
                _piCalculus = piCalculus;
                _variableCount = _piCalculus.Variables.Count;
                _variableNames = _piCalculus.Variables.Keys.ToList();
            }

            private int GetIndexOfVariable(string variableName) {
                // Returns -1 when the name is not declared.
                return _variableNames.IndexOf(variableName);
            }

            private string GetVariableName(int index) {
                return _variableNames[index];
            }

            private bool VariableExists(string variableName) {
                return _variableNames.Contains(variableName);
            }

            /// <summary>
            /// Finds declared variables written as state.name in an expression by scanning it once,
            /// character by character. Text in quotes and each backslash-escaped character are
            /// skipped. For "state.count + state.total" with both declared, it returns [count,
            /// total]; unknown names and repeats are dropped.
            /// </summary>
            private List<string> GetVariablesUsedInCalculate(string calculateString) {
                // Find "state" and capture things after it.
                // Note: This feature cannot guarantee that every variable is found by any means. Instead, the script uses it to be more efficient.
                // There needs to be a full list of possible known variables to verify against the return of this method to truly ensure they are all used.
                // Right now, we could also assume that the input will only contain variables we care about, which is where we are currently at with Verification.
                List<string> variablesUsed = new List<string>();
                string search = "state";
                var evalString = new StringBuilder(calculateString);
                int variableStart = 0;
                int variableLength = 0;
                bool inQuotes = false;
                bool recording = false;
                for (int i = 0; i < evalString.Length; i++) {
                    // if in the middle of building a variable name, continue
                    if (recording) {
                        // While a name is being recorded, letters, digits and underscores extend
                        // it; any other character, or the last character of the string, closes it.
                        bool alphanumerical = Char.IsLetterOrDigit(evalString[i]) || evalString[i] == '_';
                        if (alphanumerical) {
                            if (variableLength == 0) {
                                // Recording always starts with length 1, so a zero length here
                                // would mean the scan state is inconsistent.
                                throw new InvalidOperationException("Count should not have been 0.");
                            }

                            variableLength++;
                        }

                        // Traced on "state.count + 1": recording starts at the c, grows to five
                        // characters, and the space closes it, giving "count".
                        if (!alphanumerical || (i + 1 == evalString.Length)) {
                            string var = evalString.ToString(variableStart, variableLength);
                            if (VariableExists(var) && !variablesUsed.Contains(var)) {
                                variablesUsed.Add(var);
                            }

                            recording = false;
                            variableLength = 0;
                        }
                    }
                    // ignore words in quotes that might contain "state" as part of them
                    else if (evalString[i] == '\"') {
                        // Text between double quotes is skipped, so a string literal that contains
                        // the word state is not read as a reference.
                        inQuotes = !inQuotes;
                    }
                    // ignore escape characters (\) and the character escaped by it
                    else if (evalString[i] == '\\') {
                        // Advancing i here, together with the loop's own increment, skips the
                        // backslash and the character it escapes, so an escaped quote does not
                        // toggle the quote state.
                        i++;
                    }
                    // assume anything else is from state.x (or state.[x], state["x]) and not part of a variable name (e.g., it ends in a number with some more random characters on the end)
                    else if (evalString[i] == search[0] && !inQuotes) {
                        // Stops once fewer than two characters would follow the word, because a
                        // reference needs a dot and at least one name character after "state".
                        if (i + search.Length + 1 >= evalString.Length) {
                            break;
                        }

                        if (evalString.ToString(i, search.Length) == search) {
                            // i now points just past "state". Only a dot followed by a letter,
                            // digit, @ or underscore starts a name, and i moves onto that first
                            // character so that the loop's increment continues with the second.
                            i += search.Length;
                                if (evalString[i] == '.') {
                                    if (Char.IsLetterOrDigit(evalString[i+1]) || evalString[i+1] == '@' || evalString[i+1] == '_') {
                                        recording = true;
                                        variableStart = i + 1;
                                        variableLength = 1;
                                        i++;
                                    }
                                }
                        }
                    }
                }

                // Catches a one-character name that is the last character of the string; in that
                // case the loop ends before its closing check runs.
                string lastVariable = evalString.ToString(variableStart, variableLength);
                if (VariableExists(lastVariable) && !variablesUsed.Contains(lastVariable)) {
                    variablesUsed.Add(lastVariable);
                }

                return variablesUsed;
            }

            /// <summary>
            /// All permitted concurrent shared variable access in parallel Illuminate models are detected and reported.
            /// </summary>
            public void Verify() {
                // Gives every head full availability and empty unavailable and owned sets, then
                // checks the heads as the first level. Units reached later get their sets from
                // their predecessors before they are checked.
                foreach (PiCalculusUnit unit in _piCalculus.Heads) {
                    unit.Available = new BitArray(_variableCount, true); // All variables are available at the start.
                    unit.Unavailable = new BitArray(_variableCount); // Nothing is unavailable at the start.
                    unit.Owned = new BitArray(_variableCount); // No variables are owned at the start.
                }

                VerifyHelper(_piCalculus.Heads);
            }

            /// <summary>
            /// Checks one level of concurrent units, then recurses. The successors of If and Switch
            /// units are checked branch by branch right away, while the successors of all other
            /// units are gathered and checked together as the next level. readVariables collects
            /// the variables touched so far in this level and is passed to successors as the newly
            /// unavailable set.
            /// </summary>
            private void VerifyHelper(List<PiCalculusUnit> currentUnits) {
                List<PiCalculusUnit> nextUnits = new List<PiCalculusUnit>();
                BitArray readVariables = new BitArray(_variableCount);
                bool verifyNext = false;

                // An empty level ends the walk on that path, so this message is printed once for
                // each path that reaches its end, including each finished If or Switch branch.
                if (currentUnits.Count == 0) {
                    Console.WriteLine("No race conditions found.");
                    return;
                }

                foreach (PiCalculusUnit unit in currentUnits) {
                    // Used to keep track of which variables are actually used in the current activity.
                    List<string> variableNames = null;

                    // If the type of unit is Calculate or If, then this unit is reading variables (but not writing to any).
                    if (unit.Type == Calculate || unit.Type == If || unit.Type == Switch) {
                        // A Calculate unit holds one expression string, and If and Switch hold a
                        // list of condition strings; any other value stops the check with an
                        // exception.
                        if (unit.Value == null || (unit.Value is not string && unit.Value is not List<string>)) {
                            throw new InvalidOperationException("Tried to find variables read in an activity with a null or non-string value(s).");
                        }

                        if (unit.Value is string) {
                            variableNames = GetVariablesUsedInCalculate(unit.Value.ToString());
                        }
                        else {
                            variableNames = new List<string>();
                            foreach (string val in unit.Value as List<string>) {
                                foreach (string name in GetVariablesUsedInCalculate(val)) {
                                    if (!variableNames.Contains(name)) {
                                        variableNames.Add(name);
                                    }
                                }
                            }
                        }
                    }
                    // If the type of unit is Variable, then this unit is writing to a list of variables (but not reading any).
                    else if (unit.Type == Variable) {
                        // A Variable unit writes exactly the one variable its Value names.
                        if (unit.Value == null || unit.Value is not string) {
                            throw new InvalidOperationException("Tried to find variables written in a variable with a null or non-string value.");
                        }

                        variableNames = new List<string>() { unit.Value.ToString() };
                    }

                    // If the string contained variable names, then use those and anything marked as unavailable by those variables
                    // to see if the unit is trying to use a variable that another thread is currently using.
                    if (variableNames != null && variableNames.Count != 0) {
                        // Names become bit indexes, with duplicates dropped so that a variable
                        // used twice by the same unit does not clash with itself.
                        List<int> variableIndexes = new List<int>();
                        foreach (string variableName in variableNames) {
                            var index = GetIndexOfVariable(variableName);
                            if (!variableIndexes.Contains(index)) {
                                variableIndexes.Add(index);
                            }
                        }
                        foreach (int index in variableIndexes) {
                            // A bit already set in readVariables means an earlier unit of this
                            // same level used the variable, so two threads touch it at once. The
                            // return leaves only this level, so none of its successors are
                            // checked.
                            if (readVariables.Get(index)) {
                                Console.WriteLine("Race condition with variable used concurrently in another thread: {0}", GetVariableName(index));
                                return; // Report error.
                            }
                            else if (unit.Unavailable.Get(index)) {
                                Console.WriteLine("Race condition with variable used previously in another thread: {0}", GetVariableName(index));
                                return; // Report error.
                            }
                            // Setting the bit after the checks lets later units of this loop see
                            // the variable as taken. Adding it to Owned keeps successors from
                            // receiving it as newly unavailable.
                            readVariables.Set(index, true);
                            unit.Owned.Set(index, true);
                        }
                    }

                    // If the unit is an If or Switch, handle each path individually.
                    if (unit.Type == If || unit.Type == Switch) {
                        // Each branch is checked to its end as its own path before the next branch
                        // starts, and nextUnits is renewed so the branches' successors do not mix.
                        foreach (KeyValuePair<int, List<PiCalculusChannel>> ifSwitchNext in unit.IfSwitchNext) {
                            foreach (PiCalculusChannel nextChannel in ifSwitchNext.Value) {
                                // readVariables is passed as it stands at this point in the loop,
                                // so it holds the variables of this unit and of the units before
                                // it in the level.
                                HandleAddingNext(nextChannel, unit, readVariables, nextUnits);
                            }
                            
                            VerifyHelper(nextUnits);
                            nextUnits = new List<PiCalculusUnit>();
                        }
                    }
                    // Other types may have multiple outgoing channels, but are considered not to conditionally branch logic.
                    else {
                        if (unit.Next != null) {
                            foreach (PiCalculusChannel nextChannel in unit.Next) {
                                HandleAddingNext(nextChannel, unit, readVariables, nextUnits);
                            }
                            
                            // Set once any non-branching unit has outgoing channels; their
                            // combined successors are checked after the whole level is done.
                            verifyNext = true;
                        }
                    }
                }

                // The successors of all concurrent units are verified together, once.
                if (verifyNext) {
                    VerifyHelper(nextUnits);
                }
            }

            /// <summary>
            /// The successor inherits this thread's Owned set. Its Unavailable set is the old one
            /// plus the level's variables that this thread does not own. With variables [a, b], a
            /// level that used both, and the current thread owning only a, the successor gets
            /// Unavailable = b and Owned = a.
            /// </summary>
            private void UpdateUnavailableBits(BitArray newlyUnavailable, PiCalculusUnit currentUnit, PiCalculusUnit nextUnit) {
                BitArray newUnavailable = new BitArray(currentUnit.Owned);
                newUnavailable.Not();

                newUnavailable.And(newlyUnavailable);

                newUnavailable.Or(currentUnit.Unavailable);

                nextUnit.Unavailable = new BitArray(newUnavailable);
                nextUnit.Owned = new BitArray(currentUnit.Owned);
            }

            /// <summary>
            /// Called when a Join or Merge is reached again from another thread, so its sets
            /// already hold the first arrival's values. A variable becomes unavailable if neither
            /// thread owns it and the level used it, or if both arrivals had it unavailable;
            /// ownership is the union of both. With [a, b], a first arrival owning a with nothing
            /// unavailable and a second owning b, the join ends with nothing unavailable and owns
            /// both.
            /// </summary>
            private void UpdateJoinBits(BitArray newlyUnavailable, PiCalculusUnit currentUnit, PiCalculusUnit joinUnit) {
                BitArray newUnavailable = new BitArray(currentUnit.Owned);
                BitArray secondThreadOwned = new BitArray(joinUnit.Owned); // This "joinUnit" is the 'Join' unit, which receives an event from another process.
                BitArray newUnavailable2 = new BitArray(currentUnit.Unavailable);
                BitArray newOwned = new BitArray(currentUnit.Owned);

                newUnavailable.Not();
                secondThreadOwned.Not();
                newUnavailable.And(secondThreadOwned);
                newUnavailable.And(newlyUnavailable);
                newUnavailable2.And(joinUnit.Unavailable);
                newUnavailable.Or(newUnavailable2);

                joinUnit.Unavailable = new BitArray(newUnavailable);

                newOwned.Or(joinUnit.Owned);
                joinUnit.Owned = new BitArray(newOwned);
            }
            
            /// <summary>
            /// Routes one outgoing channel. On a first arrival at any unit, the sets are copied
            /// forward and the unit is queued for checking. A later arrival at a Join or Merge only
            /// combines its sets into the unit, so the unit is checked once, from the first thread
            /// that reached it.
            /// </summary>
            private void HandleAddingNext(PiCalculusChannel nextChannel, PiCalculusUnit current, BitArray newlyUnavailable, List<PiCalculusUnit> nextUnits) {
                PiCalculusUnit nextUnit = nextChannel.Outgoing;

                // For Joins and Merges, only update the unavailable bits if they've already been handled
                // and move on, because the bits cannot be updated until both branches update it.
                if (nextUnit.Type == Join) {
                    if (handledJoins.Contains(nextUnit)) {
                        UpdateJoinBits(newlyUnavailable, current, nextUnit);
                        return;
                    }
                    handledJoins.Add(nextUnit);
                }
                else if (nextUnit.Type == Merge) {
                    if (handledMerges.Contains(nextUnit)) {
                        UpdateJoinBits(newlyUnavailable, current, nextUnit);
                        return;
                    }
                    handledMerges.Add(nextUnit);
                }

                UpdateUnavailableBits(newlyUnavailable, current, nextUnit);

                // Don't add the same activity to the list of units to verify multiple times.
                if (!nextUnits.Contains(nextChannel.Outgoing)) {
                    nextUnits.Add(nextChannel.Outgoing);
                }
            }
        }

        /// <summary>
        /// Runs the model as a program, step by step, using the supplied evaluators for
        /// expressions. It checks the run against rule lines from a logic file, or generates such
        /// lines from a run. Variable values live in _variableValues and values in flight live on
        /// the channels, so every run changes both.
        /// </summary>
        public class SemanticLogicVerifier {
            private PiCalculus _piCalculus;
            /// <summary>
            /// _evaluateExpression takes an expression, the value arriving at the unit and the
            /// variable values, and returns the result. _partialEval splits a comparison into an
            /// operand, the operator and the other operand, or returns null; it is used only for
            /// loop conditions.
            /// </summary>
            private Func<string, object, Dictionary<string, object>, Object> _evaluateExpression;
            private Func<string, object, Dictionary<string, object>, Tuple<object, System.Linq.Expressions.ExpressionType, object>> _partialEval;
            private Dictionary<string, Object> _variableValues;
            /// <summary>
            /// The Merges already run in the current step; reaching one a second time in the same
            /// step stops the run.
            /// </summary>
            private List<PiCalculusUnit> _mergesUsed;
            /// <summary>
            /// The constructor always replaces this default with its argument.
            /// </summary>
            private string _logicFilePath = @"C:\Users\user\Documents\Verification\LogicFile.txt";

            public SemanticLogicVerifier(PiCalculus piCalculus, string logicFilePath, Func<string, object, Dictionary<string, object>, Object> eval, Func<string, object, Dictionary<string, object>, Tuple<object, System.Linq.Expressions.ExpressionType, object>> partialEval) {
                _piCalculus = piCalculus;
                _logicFilePath = logicFilePath;
                _evaluateExpression = eval;
                _partialEval = partialEval;
                _variableValues = new Dictionary<string, Object>();
                _mergesUsed = new List<PiCalculusUnit>();

                // Each declared variable starts at its type's default: 0 for int, 0.0 for double,
                // false for bool, the null character for char and null for string. A variable of
                // any other type gets no entry until a Variable unit writes it.
                foreach (KeyValuePair<string, Type> kvp in _piCalculus.Variables) {
                    if (kvp.Value == typeof(Int32))
                        _variableValues[kvp.Key] = 0;
                    else if (kvp.Value == typeof(double))
                        _variableValues[kvp.Key] = 0d;
                    else if (kvp.Value == typeof(Boolean))
                        _variableValues[kvp.Key] = false;
                    else if (kvp.Value == typeof(char))
                        _variableValues[kvp.Key] = '\0';
                    else if (kvp.Value == typeof(string))
                        _variableValues[kvp.Key] = null;
                }
            }

            /// <summary>
            /// Produces rule lines in the format Verify reads. A run of the non-event heads gives
            /// one line per variable assignment. Key orders are then tried so that each key press
            /// gets a line saying how state.status changes.
            /// </summary>
            public string GenerateRules()
            {
                StringBuilder output = new StringBuilder(string.Empty);
                StringBuilder nextOutput = new StringBuilder(string.Empty);

                // Key-press heads run only when their key is chosen, so they are kept apart from
                // the heads that run at start.
                List<PiCalculusUnit> units = _piCalculus.Heads.Where(unit => unit.Type != KeyPressEvent).ToList();

                var eventUnits = _piCalculus.Heads.Where(unit => unit.Type == KeyPressEvent).ToList();

                // With no postcondition and NoType as index, each Variable unit appends a rule
                // line that requires its value after the previous assignment. The run also leaves
                // the variables at their post-start values, which are the starting point for the
                // key orders.
                VerifyHelper(null, null, out bool dummy, false, units, nextOutput, NoType);

                if (units == null)
                {
                    output.AppendLine(string.Format("An error occurred. Rule Generation has been stopped."));
                    return output.ToString();
                }

                output.Append(nextOutput.ToString());

                // Generate Permutation List for each possible key press order.
                List<string> keyPresses = new List<string>();
                foreach (PiCalculusUnit button in eventUnits)
                {
                    // Keys are compared lowercased and kept once each, so all heads for the same
                    // key run together.
                    var key = button.Value.ToString().ToLower();
                    if (!keyPresses.Contains(key)) {
                        keyPresses.Add(key);
                    }
                }

                int numEvents = keyPresses.Count;

                // Create the list of possible event orders.
                StringBuilder outputString = new StringBuilder();
                List<List<string>> permutations = new List<List<string>>();
                // Builds every sequence of k keys taken from the set with repetition, not only
                // orderings of distinct keys. For keys [a, b] it yields aa, ab, ba and bb, which
                // is n to the power k sequences in all; with no keys it yields one empty sequence.
                void CreatePermutations(List<string> set, List<List<string>> recResults, List<string> prefix, int n, int k)
                {
                    if (k == 0) {
                        recResults.Add(prefix);
                        return;
                    }

                    for (var i = 0; i < n; ++i) {
                        var newPrefix = new List<string>(prefix);
                        newPrefix.Add(set[i]);
                        CreatePermutations(set, recResults, newPrefix, n, k - 1);
                    }
                }
                CreatePermutations(keyPresses, permutations, new List<string>(), numEvents, numEvents);
                
                // Check each permutation to find the one that yields the most distinct branches.
                // Save the current variable values to reset for each permutation.
                Dictionary<string, Object> originalVariableValues = new Dictionary<string, Object>(_variableValues);

                // Track the order of events and the order of activities.
                List<string> bestEventOrderPerms = null;
                List<string> bestActivityOrderPerms = null;
                foreach (List<string> eventPermutation in permutations) {
                    List<string> activityOrder = new List<string>();
                    List<string> eventOrder = new List<string>();
                    for (int i = 0; i < eventPermutation.Count; i++) {
                        // Runs every head for this key with Unused as index, so each Variable unit
                        // appends only its value, and that text is the activity the key caused.
                        // Variable values carry over from one key to the next within the same
                        // order.
                        VerifyHelper(null, null, out dummy, false, eventUnits.Where(unit => unit.Value.ToString().ToLower() == eventPermutation[i]).ToList(), outputString, Unused);
                        // A key press that assigns no variable leaves no text and is dropped from
                        // the order.
                        if (outputString.Length > 0) {
                            activityOrder.Add(outputString.ToString());
                            eventOrder.Add(eventPermutation[i]);
                        }

                        outputString.Clear();
                    }

                    // Reset Variable Values.
                    _variableValues = new Dictionary<string, Object>(originalVariableValues);

                    // The first order is always taken; after that, an order replaces the best only
                    // with strictly more distinct activity texts, so on a tie the earlier order
                    // stays.
                    int distinctCount = activityOrder.Distinct().Count();

                    // If the number of branches alone exceeds the best count, save this one as a potential official one.
                    if (bestActivityOrderPerms == null || distinctCount > bestActivityOrderPerms.Distinct().Count())
                    {
                        bestActivityOrderPerms = activityOrder;
                        bestEventOrderPerms = eventOrder;
                    }
                }
                StringBuilder addedOutput = new StringBuilder();

                addedOutput.AppendLine(output.ToString().TrimEnd('\r', '\n'));
                // The chain starts from the first stored variable's initial value, and each
                // generated line's resulting value becomes the next line's starting value.
                string initialVariableValue = originalVariableValues.Values.FirstOrDefault()?.ToString();
                for (int i = 0; i < bestEventOrderPerms.Count; i++) {
                    string nextVariableValue = bestActivityOrderPerms[i];
                    // Each line has four fields, precondition, postcondition, quoted message and
                    // key, which is the four-field form Verify parses.
                    addedOutput.AppendLine($"state.status == \"{initialVariableValue}\";state.status == \"{nextVariableValue}\";\"If the state is {initialVariableValue} and {bestEventOrderPerms[i]} occurs, the state should become {nextVariableValue}.\";{bestEventOrderPerms[i]}");
                    initialVariableValue = nextVariableValue;
                }

                return addedOutput.ToString().TrimEnd('\r', '\n');
            }

            /// <summary>
            /// Checks each rule line of the logic file in order, running the model on from where
            /// the previous passing rule left it. A line reads precondition;postcondition;message,
            /// with an optional fourth key field, and a postcondition starting with ~ must never
            /// become true. The returned text lists every failure and stops at the first run error.
            /// </summary>
            public string Verify() {
                StringBuilder errors = new StringBuilder(string.Empty);
                // Loop conditions are marked before any run so that VerifyHelper can watch their
                // closeness; a null result, reported as an endless loop, just leaves none marked.
                Dictionary<PiCalculusUnit, int> loopConditionIfs = DetectLoops(_piCalculus.Heads);
                if (loopConditionIfs == null) {
                    loopConditionIfs = new Dictionary<PiCalculusUnit, int>();
                }

                foreach (KeyValuePair<PiCalculusUnit, int> kvp in loopConditionIfs) {
                    kvp.Key.IsLoopCondition = kvp.Key.CanBeLoopCondition;
                    kvp.Key.LoopConditionIndex = kvp.Value;
                }

                bool nonRepeatedFound = false;
                string[] conditions;
                // WebClient.DownloadString accepts a local file path as well as a URL. Line
                // endings are normalised, and blank lines and lines starting with // are dropped.
                using (WebClient wc = new WebClient()) {
                    conditions = wc.DownloadString(_logicFilePath).Replace("\r\n", "\n").Split('\n').Where(line => line.Length > 0 && !line.StartsWith("//", StringComparison.Ordinal)).ToArray();
                }

                // units holds the pending units carried from one rule to the next, starting with
                // the heads that are not key-press events.
                List<PiCalculusUnit> units = _piCalculus.Heads.Where(unit => unit.Type != KeyPressEvent).ToList();

                var eventUnits = _piCalculus.Heads.Where(unit => unit.Type == KeyPressEvent).ToList();

                foreach (string line in conditions) {
                    string[] condition = line.Split(';');

                    // The first field is evaluated against the current variable values before
                    // anything runs, and a rule whose precondition is not true is skipped and
                    // reported by its position among the kept lines. Array.IndexOf finds the first
                    // equal line, so a repeated line is reported under its first position.
                    bool? postcond = ConditionMet(condition[0]);
                    if (postcond != true) {
                        errors.AppendLine($"Unable to check condition {Array.IndexOf(conditions, line)}.");
                        continue;
                    }

                    // A leading ~ inverts the rule: the run passes when it ends without the
                    // postcondition ever holding.
                    bool shouldFail = condition[1][0] == '~';
                    if (shouldFail) {
                        condition[1] = condition[1].Substring(1);
                    }

                    // Save the current variable values and loop closeness to restore if the condition fails.
                    Dictionary<string, Object> originalVariableValues = new Dictionary<string, Object>(_variableValues);
                    // BooleanCloseness is restored along with the variables, so a failed rule does
                    // not leave loop progress measured for the next rule.
                    Dictionary<PiCalculusUnit, double> originalCloseness = loopConditionIfs.Keys.ToDictionary(unit => unit, unit => unit.BooleanCloseness);
                    void ReturnToOriginalState() {
                        _variableValues = originalVariableValues;
                        foreach (PiCalculusUnit loopCondition in originalCloseness.Keys) loopCondition.BooleanCloseness = originalCloseness[loopCondition];
                    }

                    if (condition.Length == 4) {
                        // A four-field rule also runs the heads for its key, matched without
                        // regard to case, alongside the units still pending.
                        List<PiCalculusUnit> filteredUnits = units.Union(eventUnits.Where(unit => unit.Value.ToString().ToLower() == condition[3].ToLower())).ToList();
                        var tempUnits = VerifyHelper(condition[1], condition[2], out bool passed, shouldFail, filteredUnits, errors, Array.IndexOf(conditions, line));
                        if (passed) {
                            // On a pass, the run continues from the units that were pending when
                            // the postcondition held, so consecutive rules describe consecutive
                            // stretches of execution; on a failure the pending list stays as it
                            // was.
                            units = tempUnits;
                        }
                        else {
                            ReturnToOriginalState(); // Return to original state for next condition check.
                        }
                    }
                    else {
                        var newUnits = VerifyHelper(condition[1], condition[2], out bool passed, shouldFail, units, errors, Array.IndexOf(conditions, line));
                        if (passed) {
                            units = newUnits;
                        }
                        else {
                            ReturnToOriginalState(); // Return to original state for next condition check.
                        }
                    }

                    if (units == null) { // Null indicates an error occurred (usually a postcondition didn't yield a boolean)
                        errors.AppendLine($"An error occurred. Verification has been stopped.");
                        return errors.ToString();
                    }
                    else if (units.Count == 0) { // No units remaining indicates no error occurred.
                        if (!nonRepeatedFound) {
                            nonRepeatedFound = true;
                        }
                    }
                }

                return errors.ToString();
            }

            /// <summary>
            /// Executes the model one step at a time. Every unit in currentUnits runs, the units it
            /// feeds form the next step, and the postcondition is evaluated after each step. It
            /// returns the units pending when the postcondition first holds or when no units
            /// remain, and returns null after writing the reason to results on an error. With a
            /// null postcondition it runs until no units remain, and Variable units write rule or
            /// value text instead.
            /// </summary>
            private List<PiCalculusUnit> VerifyHelper(string postcond, string error, out bool passed, bool shouldFail, List<PiCalculusUnit> currentUnits, StringBuilder results, int conditionIndex) {
                string prevVar = null;
                string prevVal = null;
                passed = shouldFail; // Go in with an expectation of pass; the single postcondition may change that.
                while(true) {
                    // Reset the merges at the start of each iteration.
                    _mergesUsed.Clear();

                    List<PiCalculusUnit> nextUnits = new List<PiCalculusUnit>();
                    foreach (PiCalculusUnit unit in currentUnits) {
                        if (unit.Type == Merge) {
                            if (_mergesUsed.Contains(unit)) {
                                // While this condition is possible to happen intentionally in rare cases,
                                // it's more likely due to an error and it greatly simplifies logic (for me),
                                // as branching multiple times on the same merge leads to possibilties that
                                // a process thinks it can go while the Merge hasn't yet seen the data it needs.
                                results.AppendLine($"Unexpected multithreaded Merge in Hoare logic check.");
                                return null; // Can't ensure correctness, so stop here.
                            }
                            _mergesUsed.Add(unit);
                        }

                        // The incoming value is whatever the unit's Previous channel carries; for
                        // a Merge or Join, that is the channel that last delivered, set when the
                        // value was passed on.
                        Object currentValue = unit.Previous?.Value;

                        switch (unit.Type) {
                            case Calculate:
                                // A Calculate result replaces the incoming value and is what the
                                // successors receive.
                                currentValue = _evaluateExpression(unit.Value.ToString(), currentValue, _variableValues);
                                break;
                            case Data:
                                currentValue = unit.Value;
                                break;
                            case Variable:
                                // A Variable unit with an incoming value stores it; with none, it
                                // reads the variable and passes the stored value on.
                                if (currentValue != null) {
                                    _variableValues[unit.Value.ToString()] = currentValue;
                                }
                                else {
                                    currentValue = _variableValues[unit.Value.ToString()];
                                }

                                // Unused as index is the key-order mode of GenerateRules, where
                                // only the raw value is collected.
                                if (postcond == null && conditionIndex == Unused) {
                                    results.Append(currentValue.ToString());
                                }
                                else {
                                    // In rule-generation mode, prevVar and prevVal remember the
                                    // last assignment of this call, and each line's precondition
                                    // is that assignment. Setting status to "idle" first gives
                                    // true;state.status == "idle";"You must initialize your
                                    // status…". Setting count to 3 next gives state.status ==
                                    // "idle";state.count == 3;"After setting status to idle, count
                                    // must then be set to 3.".
                                    if (postcond == null) {
                                        string first = prevVar == null ? "true" : "state." + prevVar + " == " + prevVal;
                                        bool isThisString = _piCalculus.Variables[unit.Value.ToString()] == typeof(string);
                                        bool s1 = prevVar == null;
                                        string oldPrevVar = prevVar;
                                        string oldPrevVal = prevVal;
                                        prevVar = unit.Value.ToString();
                                        prevVal = isThisString ? "\"" + currentValue.ToString() + "\"" : currentValue.ToString();
                                        if (s1) {
                                            results.AppendLine($"{first};state.{prevVar} == {prevVal};\"You must initialize your {prevVar} to the initial value ({currentValue}).\"");
                                        }
                                        else {
                                            results.AppendLine($"{first};state.{prevVar} == {prevVal};\"After setting {oldPrevVar} to {oldPrevVal.Trim('"')}, {prevVar} must then be set to {currentValue}.\"");
                                        }
                                    }
                                }

                                break;
                            case If:
                                List<string> conditionals = unit.Value as List<string>;
                                if (unit.IsLoopCondition) {
                                    // If the loop is left through the else branch, the condition stays true while looping.
                                    bool shouldBeTrue = unit.LoopConditionIndex == -1;
                                    // Only a comparison that _partialEval can split into two
                                    // operands and an operator can be tracked for convergence.
                                    Tuple<object, System.Linq.Expressions.ExpressionType, object> partialExecution = _partialEval(conditionals[0], currentValue, _variableValues);
                                    if (partialExecution == null) {
                                        results.AppendLine($"The loop verifier does not currently support non-boolean expressions: {conditionals[0]}");
                                        return null;
                                    }
                                    // When the condition already equals shouldBeTrue, the gap is
                                    // cleared to 0, so the next measurement starts fresh without a
                                    // comparison.
                                    if ((bool)_evaluateExpression(conditionals[0], currentValue, _variableValues) == shouldBeTrue) {
                                        unit.BooleanCloseness = 0;
                                    }
                                    else {
                                        switch (partialExecution.Item2) {
                                            case System.Linq.Expressions.ExpressionType.Equal:
                                            case System.Linq.Expressions.ExpressionType.GreaterThan:
                                            case System.Linq.Expressions.ExpressionType.GreaterThanOrEqual:
                                            case System.Linq.Expressions.ExpressionType.LessThan:
                                            case System.Linq.Expressions.ExpressionType.LessThanOrEqual:
                                                double previousCloseness = ExtensionsClass.ForceCast<double>(partialExecution.Item1);
                                                // The gap is the third tuple item minus the first,
                                                // so operands 7 and 10 give 3. Each later gap must
                                                // keep the same sign and be strictly smaller in
                                                // size: 3 followed by 2 passes, while 3 followed by
                                                // 3, or 3 followed by -1, stops the run.
                                                double newCloseness = ExtensionsClass.ForceCast<double>(partialExecution.Item3) - previousCloseness;

                                                if (unit.BooleanCloseness != 0)
                                                {
                                                    // This scenario causes the loop condition to get to a boolean value of True and then False repeatedly.
                                                    if (unit.BooleanCloseness < 0 && newCloseness > 0 || unit.BooleanCloseness > 0 && newCloseness < 0) {
                                                        results.AppendLine($"Alternating loop invariants may not converge: {conditionals[0]}"); // this error doesn't mean there's proven to definitely be an issue
                                                        return null;
                                                    }
                                                    if (Math.Abs(newCloseness) >= Math.Abs(unit.BooleanCloseness)) {
                                                        results.AppendLine($"Loop invariant may not converge: {conditionals[0]} {unit.BooleanCloseness} {newCloseness}"); // loop variant is technically what this should say, but we don't need to use it
                                                        return null;
                                                    }
                                                }
                                                unit.BooleanCloseness = newCloseness;
                                                break;
                                                
                                            default:
                                                results.AppendLine($"The loop verifier does not currently support expressions that do not use ==, <, <=, >, or >=. {conditionals[0]}");
                                                return null;
                                        }
                                    }
                                }

                                // Conditions are tried in order, and the first true one picks its
                                // branch index; if all are false, the index becomes -1, the else
                                // branch. For [x > 5, x > 0], x = 3 picks branch 1 and x = -1
                                // picks -1. A non-boolean result stops the run.
                                int i = 0;
                                foreach(string conditional in conditionals) {
                                    Object ifCondition = _evaluateExpression(conditional, currentValue, _variableValues);
                                    if (ifCondition is not bool) {
                                        results.AppendLine($"If expression is not a boolean: {conditional}");
                                        return null;
                                    }

                                    if ((bool)ifCondition == false) {
                                        if (i == conditionals.Count - 1) {
                                            i = -1;
                                        }
                                        else {
                                            i++;
                                            continue;
                                        }
                                    }

                                    PassOnBranch(unit, i, currentValue, nextUnits);
                                    break;
                                }
                                break;
                            case Switch:
                                // The first case whose value equals the incoming value, else the default branch (-1).
                                int caseIndex = (unit.Value as List<string>).FindIndex(switchCase => Equals(_evaluateExpression(switchCase, currentValue, _variableValues), currentValue));
                                // PassOnBranch ignores a branch key the unit has no channels for,
                                // so an unmatched Switch without a default branch ends that path.
                                PassOnBranch(unit, caseIndex, currentValue, nextUnits);
                                break;
                        }

                        // Types If and Switch tell which branch to go down directly rather than including it in the Next list.
                        if (unit.Type != If && unit.Type != Switch) {
                            if (unit.Next != null) {
                                foreach (PiCalculusChannel nextChannel in unit.Next) {
                                    // Joins are an event sent by a separate process,
                                    // so they need to actually wait for the event to occur
                                    // and must wait until they've actually been joined.
                                    if (nextChannel.Outgoing.Type == Join) {
                                        // A join input keeps a Queue of values; if it still holds
                                        // the dictionary from the join's last firing, its queue is
                                        // first taken back from BackupValue.
                                        if (nextChannel.Value == null)
                                            nextChannel.Value = new Queue();
                                        else if (nextChannel.Value is Dictionary<string, object>) {
                                            nextChannel.Value = nextChannel.BackupValue;
                                        }
                                        (nextChannel.Value as Queue).Enqueue(currentValue);

                                        // The join fires only when every input has a queued value;
                                        // an input whose Value is still null has never delivered
                                        // and keeps it waiting.
                                        bool mergedCompletely = true;
                                        foreach (PiCalculusChannel channel in nextChannel.Outgoing.JoinPrevious.Values) {
                                            if (channel.Value == null) {
                                                mergedCompletely = false;
                                                break;
                                            }
                                            else if (channel.Value is Dictionary<string, object>) {
                                                channel.Value = channel.BackupValue;
                                            }
                                            mergedCompletely &= (channel.Value as Queue).Count != 0;
                                        }

                                        // Firing takes one value from each input queue and names
                                        // it with the entry of the join's Value list at that
                                        // input's key, so inputs 0 and 1 with names [a, b] give
                                        // {a: v0, b: v1}. The dictionary goes on this channel,
                                        // which becomes the join's Previous so that the join reads
                                        // it next step.
                                        if (mergedCompletely) {
                                            var joinedVariableNames = nextChannel.Outgoing.Value as List<string>;
                                            Dictionary<string, object> joinedVariableValues = new Dictionary<string, object>();
                                            foreach (KeyValuePair<int, PiCalculusChannel> joinChannelPair in nextChannel.Outgoing.JoinPrevious) {
                                                Queue joinValues = joinChannelPair.Value.Value as Queue;
                                                joinedVariableValues[joinedVariableNames[joinChannelPair.Key]] = joinValues.Dequeue();
                                            }

                                            nextChannel.BackupValue = nextChannel.Value;
                                            nextChannel.Value = joinedVariableValues;

                                            nextUnits.Add(nextChannel.Outgoing);
                                            nextChannel.Outgoing.Previous = nextChannel;
                                        }
                                    }
                                    // All other units than Join may not branch at this stage (as per how the If and Switch handle branches above),
                                    // so their statuses and current values can be transferred easily (even if they are Unused).
                                    else {
                                        // A Merge has several inputs, so its Previous is pointed
                                        // at whichever channel delivered; other units read the
                                        // Previous they already have.
                                        nextChannel.Value = currentValue;
                                        nextUnits.Add(nextChannel.Outgoing);
                                        if (nextChannel.Outgoing.Type == Merge) {
                                            nextChannel.Outgoing.Previous = nextChannel;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The default case with no postcondition is to output the activities and their final variable values.
                    bool? postcondMet = postcond == null ? false : ConditionMet(postcond);

                    // A met postcondition ends the run with passed set opposite to shouldFail, and
                    // for a ~ rule the message expression is evaluated and reported. A null
                    // postcondition counts as unmet, so such a run goes on until no units remain.
                    if (postcondMet == true) {
                        passed = !shouldFail;
                        // Dump error message to results if present.
                        if (shouldFail && error != String.Empty && error != "\"\"") {
                            string output = _evaluateExpression(error, null, _variableValues).ToString();
                            results.AppendLine($"Error: {output}");
                        }
                        return nextUnits;
                    }
                    else if (nextUnits.Count == 0) {
                        // Running out of units without meeting the postcondition fails a normal
                        // rule, which is reported with its message. passed keeps its starting
                        // value, so a ~ rule passes in this case.
                        if (postcond != null && !shouldFail && error != String.Empty && error != "\"\"") {
                            // Dump error message to results if present.
                            string output = _evaluateExpression(error, null, _variableValues).ToString();
                            results.AppendLine($"Error: {output}");
                        }
                        return nextUnits;
                    }
                    else if (!postcondMet.HasValue) {
                        // A postcondition without a boolean result makes ConditionMet return null,
                        // which ends the run.
                        results.AppendLine($"Unable to check postcondition {conditionIndex}.");
                        return null;
                    }
                    else {
                        currentUnits = nextUnits;
                    }
                }
            }

            /// <summary>
            /// Sends the value down one branch of an If or Switch, with the same Join and Merge
            /// handling that plain outgoing channels get. A branch key with no entry sends nothing.
            /// </summary>
            private static void PassOnBranch(PiCalculusUnit unit, int branch, Object currentValue, List<PiCalculusUnit> nextUnits) {
                if (unit.IfSwitchNext.ContainsKey(branch)) {
                    foreach(PiCalculusChannel nextChannel in unit.IfSwitchNext[branch]) {
                        // As after a Next channel, a Join queues the value and goes on only once every input has one.
                        if (nextChannel.Outgoing.Type == Join) {
                            if (nextChannel.Value is not Queue) {
                                // A Join input that holds the joined dictionary, or nothing yet,
                                // gets its queue back from BackupValue, or a new queue the first
                                // time.
                                nextChannel.Value = nextChannel.BackupValue ?? new Queue();
                            }
                            (nextChannel.Value as Queue).Enqueue(currentValue);
                            // Other inputs of the join that still show a dictionary get their
                            // queues back so they can be counted, and the join fires only when
                            // every queue has a value.
                            foreach (PiCalculusChannel channel in nextChannel.Outgoing.JoinPrevious.Values.Where(channel => channel.Value is Dictionary<string, object>)) {
                                channel.Value = channel.BackupValue;
                            }
                            if (nextChannel.Outgoing.JoinPrevious.Values.All(channel => (channel.Value as Queue)?.Count > 0)) {
                                var joinedVariableNames = nextChannel.Outgoing.Value as List<string>;
                                nextChannel.BackupValue = nextChannel.Value;
                                nextChannel.Value = nextChannel.Outgoing.JoinPrevious.ToDictionary(pair => joinedVariableNames[pair.Key], pair => (pair.Value.Value as Queue).Dequeue());
                                nextUnits.Add(nextChannel.Outgoing);
                                nextChannel.Outgoing.Previous = nextChannel;
                            }
                            continue;
                        }
                        nextChannel.Value = currentValue;
                        nextUnits.Add(nextChannel.Outgoing);

                        if (nextChannel.Outgoing.Type == Merge) {
                            nextChannel.Outgoing.Previous = nextChannel;
                        }
                    }
                }
            }

            /// <summary>
            /// Evaluates a condition against the current variable values with no incoming value. It
            /// returns true or false for a boolean result, and null, after a console message, for
            /// anything else.
            /// </summary>
            private bool? ConditionMet(string condition) {
                object result = _evaluateExpression(condition, null, _variableValues);
                if (result is not bool) {
                    Console.WriteLine("Your condition does not return a boolean value: {0}", condition);
                    return null;
                }
                
                if ((bool)result == false) {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Finds loop conditions. For each Merge reachable from the heads, it searches from
            /// that Merge's successors for If units and records, for each If, the first branch key
            /// from which the Merge is reached again. It returns null when a Merge can be reached
            /// from a Merge without passing an If.
            /// </summary>
            private Dictionary<PiCalculusUnit, int> DetectLoops(List<PiCalculusUnit> heads) {
                Dictionary<PiCalculusUnit, int> returnList = new Dictionary<PiCalculusUnit, int>();
                foreach(PiCalculusUnit end in FindAllUnits(Merge, heads)) {
                    List<PiCalculusUnit> units = new List<PiCalculusUnit>();
                    if (end.Next != null) {
                        foreach(PiCalculusChannel channel in end.Next) {
                            units.Add(channel.Outgoing);
                        }
                    }
                    var breaks = FindAllUnits(If, units);
                    // Passing If as the interrupt type stops the search from going past any If, so
                    // a Merge found here lies on a path with no If in between.
                    if (FindAllUnits(Merge, units, If).Count > 0) {
                        Console.WriteLine("Infinite loop detected."); // While ending is impossible.
                        return null;
                    }

                    if (breaks.Count > 0) {
                        foreach(PiCalculusUnit br in breaks) {
                            if (br.IfSwitchNext != null) {
                                foreach(var pair in br.IfSwitchNext) {
                                    if (FindUnit(pair.Value.Select(channel => channel.Outgoing).ToList(), end) != null) {
                                        returnList[br] = pair.Key;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                return returnList;
            }

            // Either toFind != null, or unitType != Unused.
            private PiCalculusUnit FindUnit(List<PiCalculusUnit> currentUnits, PiCalculusUnit toFind = null, int unitType = Unused, List<PiCalculusUnit> passedMergesJoins = null) {
                // Breadth-first search, one level per call, that returns the first unit at the
                // shallowest level that is the target or has the given type, or null when the
                // levels run out. A caller must give a target or a type; with only a target, the
                // default Unused type matches no unit of an ordinary type.
                if (toFind == null && unitType == Unused) {
                    throw new InvalidOperationException("Must request either a specific unit or a specific unit type to find.");
                }

                if (passedMergesJoins == null)
                {
                    passedMergesJoins = new List<PiCalculusUnit>();
                }

                if (currentUnits.Count == 0)
                {
                    return null;
                }

                List<PiCalculusUnit> nextLevelUnits = new List<PiCalculusUnit>();
                foreach (PiCalculusUnit current in currentUnits) {

                    // This prevents stack overflow exceptions caused by cycles.
                    if (current.Type == Merge || current.Type == Join)
                    {
                        // Merge and Join units are visited once, which stops cycles through them
                        // from repeating the search without end.
                        if (passedMergesJoins.Contains(current))
                            continue;

                        passedMergesJoins.Add(current);
                    }
                    if (current == toFind || current.Type == unitType) {
                        return current;
                    }
                    if (current.Next != null) {
                        foreach(PiCalculusChannel channel in current.Next) {
                            nextLevelUnits.Add(channel.Outgoing);
                        }
                    }
                    if (current.IfSwitchNext != null) {
                        foreach(var ifSwitchNext in current.IfSwitchNext) {
                            foreach(PiCalculusChannel channel in ifSwitchNext.Value) {
                                nextLevelUnits.Add(channel.Outgoing);
                            }
                        }
                    }
                }

                return FindUnit(nextLevelUnits, toFind, unitType, passedMergesJoins);
            }

            /// <summary>
            /// The same breadth-first walk as FindUnit, but it collects every unit of the given
            /// type. A unit of interruptUnitType is still collected if it matches, but the walk
            /// does not continue past it. Union keeps each unit once.
            /// </summary>
            private List<PiCalculusUnit> FindAllUnits(int unitType, List<PiCalculusUnit> currentUnits, int interruptUnitType = Unused, List<PiCalculusUnit> passedMergesJoins = null) {
                List<PiCalculusUnit> nextLevelUnits = new List<PiCalculusUnit>();
                List<PiCalculusUnit> results = new List<PiCalculusUnit>();
                if (passedMergesJoins == null) {
                    passedMergesJoins = new List<PiCalculusUnit>();
                }

                if (currentUnits.Count == 0) {
                    return results;
                }

                foreach (PiCalculusUnit current in currentUnits) {
                    // This prevents stack overflow exceptions caused by cycles.
                    if (current.Type == Merge || current.Type == Join) {
                        if (passedMergesJoins.Contains(current))
                            continue;

                        passedMergesJoins.Add(current);
                    }
                    if (current.Type == unitType) {
                        results.Add(current);
                    }
                    if (current.Type != interruptUnitType) {
                        if (current.Next != null) {
                            foreach (PiCalculusChannel channel in current.Next) {
                                nextLevelUnits.Add(channel.Outgoing);
                            }
                        }
                        if (current.IfSwitchNext != null) {
                            foreach (var ifSwitchNext in current.IfSwitchNext) {
                                foreach (PiCalculusChannel channel in ifSwitchNext.Value) {
                                    nextLevelUnits.Add(channel.Outgoing);
                                }
                            }
                        }
                    }
                }

                return results.Union(FindAllUnits(unitType, nextLevelUnits, interruptUnitType, passedMergesJoins)).ToList();
            }
        }

        /// <summary>
        /// A standalone node with a type, a time position, a value, its own copies of the three bit
        /// sets and a list of successors.
        /// </summary>
        public class PiCalculusUnit_Old {
            private short _type;
            private int _timeLocation;
            private Object _value;

            public BitArray Available;
            public BitArray Unavailable;
            public BitArray Owned;

            public List<PiCalculusUnit_Old> Next;

            public PiCalculusUnit_Old(short type, int timeLocation, Object value, BitArray available, BitArray unavailable, BitArray owned) {
                _type = type;
                _timeLocation = timeLocation;
                _value = value;
                // new BitArray(BitArray) copies the bits, so later changes to the caller's arrays
                // do not reach this node.
                Available = new BitArray(available);
                Unavailable = new BitArray(unavailable);
                Owned = new BitArray(owned);
                Next = new List<PiCalculusUnit_Old>();
            }
        }
    }
}
