using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace VIPLE_Runtime.Actions
{
    /// <summary>
    /// Describes a Join activity
    /// </summary>
    [Serializable]
    public class JoinAction : ActionBase
    {
        /// <summary>
        /// An array of concurrent queues holding previous values that were stored and have not been paired yet,
        /// one queue for each input of the join.
        /// </summary>
        private ConcurrentQueue<object>[] _joinQueues;

        /// <summary>
        /// The name of the value for each input of the join
        /// </summary>
        private string[] _joinNames;

        /// <summary>
        /// The ID of the previous action for each input of the join
        /// </summary>
        private int[] _previousIDs;

        /// <summary>
        /// The amount of activity this must wait for
        /// </summary>
        private int _awaitCount;

        /// <summary>
        /// An object we can lock on
        /// </summary>
        private object _key;

        /// <summary>
        /// The parameterized constructor for JoinAction.
        /// </summary>
        /// <param name="actionID">The ID of the activity</param>
        /// <param name="joinNames">All possible input names</param>
        /// <param name="previousIDs">All previous IDs for which we can receive input</param>
        public JoinAction(int actionID,
            string[] joinNames, int[] previousIDs) : base(actionID)
        {
            // One slot per previousIDs entry; joinNames needs at least as many entries, as slot i
            // is keyed by joinNames[i]. With none, every call returns an empty dictionary.
            _awaitCount = previousIDs.Length;
            _joinQueues = new ConcurrentQueue<object>[_awaitCount].Populate();

            _joinNames = joinNames;
            _previousIDs = previousIDs;
            _key = new object();
        }

        /// <summary>
        /// Enqueues a value from another activity, to be used by this Join activity.
        /// </summary>
        /// <param name="previousID">The activity's ID</param>
        /// <param name="value">The value that activity produced</param>
        /// <returns>The dequeued values, keyed by input name, if every input has a value available; otherwise null.</returns>
        public Dictionary<string, object> EnqueueValue(int previousID, object value)
        {
            // IDs may repeat: with previousIDs {4, 7, 4}, a value from activity 4 fills slots 0
            // and 2. An unknown ID enqueues nothing.
            List<int> indices = new List<int>();
            for (int i = 0; i < _previousIDs.Length; i++)
            {
                if (_previousIDs[i] == previousID)
                {
                    indices.Add(i);
                }
            }

            foreach (int i in indices)
            {
                Console.WriteLine("Enqueueing value {0} at join index {1} from activity {2}.", value, i, previousID);
                _joinQueues[i].Enqueue(value);
            }

            return GetValuesIfReady();
        }

        /// <summary>
        /// Determines whether this action can even execute (it has values available from all queues)
        /// </summary>
        /// <returns>Values from queues if they are available, otherwise null.</returns>
        private Dictionary<string, object> GetValuesIfReady()
        {
            // Enqueues run outside the lock and only add values, so the count check and the
            // dequeues stay consistent while every dequeue takes this lock.
            lock (_key)
            {
                for (int i = 0; i < _awaitCount; i++)
                    if (_joinQueues[i].Count == 0)
                        return null;

                Dictionary<string, object> output = new Dictionary<string, object>();
                // One value per slot is taken; any further complete sets wait for the next
                // EnqueueValue call.
                for (int i = 0; i < _awaitCount; i++)
                {
                    object o = null;
                    if (!_joinQueues[i].TryDequeue(out o))
                        throw new InvalidOperationException("We checked to make sure a value was there, but we couldn't find a value there, even under a lock. The value must have been removed from outside a lock.");

                    output[_joinNames[i]] = o;
                }

                return output;
            }
        }

        /// <summary>
        /// Create a copy of the activity
        /// </summary>
        /// <returns>A copy of the JoinAction</returns>
        public override object Clone()
        {
            // The copy shares both arrays but gets new queues and its own lock; pending values
            // stay with the original.
            return new JoinAction(ActionID, _joinNames, _previousIDs);
        }
    }
}
