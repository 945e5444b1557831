using System;
using System.Text;
using System.Threading.Tasks;

namespace ResearchLibrary
{
    /// <summary>
    /// Keeps an in-memory log of user actions, one line per action. Each line is a timestamp in
    /// brackets followed by "~"-separated fields.
    /// </summary>
    public static class ActionRegistry
    {
        #region Private members

        private static StringBuilder _registry = new StringBuilder();

        private static bool _recording = false;

        private static bool _recordingDeletions = true;
        
        #endregion

        #region Public actions

        /// <summary>
        /// Records an action to add a flowchart activity
        /// </summary>
        /// <param name="activityNameInt">Int representing the activity type</param>
        /// <param name="activityName">String representing the activity type when it's not present in the Activities enum</param>
        /// <param name="activityID">Unique ID representing the specific object</param>
        /// <param name="owningPanel">Main or function</param>
        public static void RecordMakeActivity(int activityNameInt, string activityName, int activityID, string owningPanel)
        {
            // An activityNameInt of -1 means the type is given by activityName instead of the
            // number.
            string nameOrInt = activityNameInt == -1 ? activityName : activityNameInt.ToString();
            WriteToRegistry("MAKE~" + nameOrInt + "~" + activityID.ToString() + "~" + owningPanel);
        }

        /// <summary>
        /// Records an action to copy a flowchart activity
        /// </summary>
        /// <param name="activityNameInt">Int representing the activity type</param>
        /// <param name="activityName">String representing the activity type when it's not present in the Activities enum</param>
        /// <param name="activityID">Unique ID representing the specific object</param>
        /// <param name="owningPanel">Main or function</param>
        public static void RecordCopyActivity(int activityNameInt, string activityName, int activityID, string owningPanel)
        {
            string nameOrInt = activityNameInt == -1 ? activityName : activityNameInt.ToString();
            WriteToRegistry("COPY~" + nameOrInt + "~" + activityID.ToString() + "~" + owningPanel);
        }

        /// <summary>
        /// Records an exception that forcefully shut down the program
        /// </summary>
        /// <param name="e">The exception thrown</param>
        public static void RecordException(Exception e)
        {
            WriteToRegistry("EXCEPTION~" + e.GetType().Name + "~" + e.Message);
        }

        /// <summary>
        /// Creates a record of a user that logged in (either by new log in or previously logged in users)
        /// </summary>
        /// <param name="account">The account that logged in</param>
        public static void RecordLogin(AccountManager.Account account)
        {
            // Values are written unencoded, so any "~" inside a name appears as-is and shifts
            // fields for a reader splitting on "~".
            WriteToRegistry(string.Format("LOGIN~{0}~{1}~{2}~{3}", account.FirstName, account.LastName, account.GroupName, account.AcademicLevel));
        }

        /// <summary>
        /// Records deletion of a flowchart activity
        /// </summary>
        /// <param name="activityNameInt">Int representing the activity type</param>
        /// <param name="activityName">String representing the activity type when it's not present in the Activities enum</param>
        /// <param name="activityID">Unique ID representing the specific object</param>
        /// <param name="owningPanel">Main or function</param>
        public static void RecordDeleteActivity(int activityNameInt, string activityName, int activityID, string owningPanel)
        {
            // Only deletions are suppressed. All other record methods keep writing while this flag
            // is off.
            if (!_recordingDeletions)
            {
                return;
            }

            string nameOrInt = activityNameInt == -1 ? activityName : activityNameInt.ToString();
            WriteToRegistry("DELETE~" + nameOrInt + "~" + activityID.ToString() + "~" + owningPanel);
        }

        /// <summary>
        /// Records a change in the text of a flowchart activity (not the same as deleting and re-making)
        /// </summary>
        /// <param name="activityNameInt">Int representing the activity type</param>
        /// <param name="activityName">String representing the activity type when it's not present in the Activities enum</param>
        /// <param name="activityID">Unique ID representing the specific object</param>
        /// <param name="initialText">The text that the object had before its final state</param>
        /// <param name="finalText">The text present when recording the event</param>
        public static void RecordChangeText(int activityNameInt, string activityName, int activityID, string initialText, string finalText)
        {
            string nameOrInt = activityNameInt == -1 ? activityName : activityNameInt.ToString();
            WriteToRegistry(string.Format("TYPE~{0}~{1}~{2}~{3}", nameOrInt, activityID, initialText, finalText));
        }

        /// <summary>
        /// Records a save (including when Save As was used)
        /// </summary>
        /// <param name="newFileName">The name of the file saved to</param>
        public static void RecordSaveAs(string newFileName)
        {
            WriteToRegistry("SAVE~" + newFileName);
        }

        /// <summary>
        /// Records a file being opened with the Open dialog
        /// </summary>
        /// <param name="fileName">The name of the file that was opened</param>
        public static void RecordOpen(String fileName)
        {
            WriteToRegistry("OPEN~" + fileName);
        }

        /// <summary>
        /// Records the Start Over button being pressed
        /// </summary>
        public static void RecordStartOver()
        {
            WriteToRegistry("NEW");
        }

        /// <summary>
        /// Records the Run button being pressed
        /// </summary>
        public static void RecordRun()
        {
            WriteToRegistry("RUN");
        }

        /// <summary>
        /// Records the Verify button being pressed and which mission was being verified
        /// </summary>
        /// <param name="exerciseName">True exercise name or "Custom"</param>
        public static void RecordVerify(string exerciseName)
        {
            WriteToRegistry("VERIFY~" + exerciseName);
        }

        /// <summary>
        /// Records the Verify button being pressed with the app showing syntax errors to the user
        /// </summary>
        public static void RecordSyntaxErrors()
        {
            WriteToRegistry("SYNTAX_ERRORS");
        }

        /// <summary>
        /// Stop recording deletions (used between Run and Verify, since Run usually requires a large
        /// deletion itself)
        /// </summary>
        public static void DisableDeleteRecording()
        {
            // Stays off until EnableDeleteRecording is called; nothing in this class turns it back
            // on.
            _recordingDeletions = false;
        }

        /// <summary>
        /// Record deletions again (use after resetting app state, usually)
        /// </summary>
        public static void EnableDeleteRecording()
        {
            _recordingDeletions = true;
        }

        /// <summary>
        /// Attempts to submit the registry; errors are caught
        /// </summary>
        public static async void SubmitRegistry(Func<string, Task> postRegistryServiceAsync)
        {
            // _recording becomes true only on the first WriteToRegistry, so an empty registry is
            // never posted.
            if (!_recording)
            {
                Console.WriteLine("Did not record any actions.");
                return;
            }

            // Posting requires a signed-in account. If none exists, the registry is kept but not
            // sent.
            if (AccountManager.CurrentAccount == null)
            {
                Console.WriteLine("Not logged in.");
                return;
            }

            // The registry is never cleared here, so each call adds another blank line and a later
            // submit posts earlier entries again.
            _registry.AppendLine();

            try
            {
                await postRegistryServiceAsync(_registry.ToString());
            }
            catch (Exception e)
            {
                // A failed post is only written to the console. The registry keeps its contents.
                Console.WriteLine(e);
                Console.WriteLine("Failed to post registry.");
            }
        }
        
        #endregion
        #region Private helper functions

        private static void StartRecording()
        {
            _recording = true;
        }

        /// <summary>
        /// The first write switches recording on. No code in this class ever switches it back off.
        /// </summary>
        private static void WriteToRegistry(string msg)
        {
            if (!_recording)
            {
                StartRecording();
            }

            // The stamp is local time with fourteen digits, year through second. Actions within
            // the same second share a stamp.
            string time = "[" + DateTime.Now.ToString("yyyyMMddHHmmss") + "]";
            _registry.AppendLine(time + msg);
        }

        private static void PrintRegistry()
        {
            Console.WriteLine(_registry);
        }

        #endregion
    }
}
