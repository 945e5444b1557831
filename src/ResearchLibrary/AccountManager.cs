/*
 * Tracks the signed-in accounts and which one is current, in two shared static fields that every
 * method reads or replaces. Login builds an account, appends it to the list, makes it current and
 * writes a LOGIN entry through ActionRegistry. Logout removes an account and, if it was current,
 * falls back to another or to none, passing the new label to the caller's callback.
 * SerializeActiveAccounts and RestoreActiveAccounts turn the list into one Base64 string and back:
 * one line per account, four comma-separated fields, each field Base64-encoded on its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace ResearchLibrary
{
    public static class AccountManager
    {
        // A stored account in the active account list
        [Serializable]
        public class Account
        {
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string GroupName { get; set; }
            public string AcademicLevel { get; set; }

            public Account() { }
        }

        #region Public functions

        /// <summary>
        /// Handles the login flow once the user's information has been verified
        /// </summary>
        /// <param name="firstName"></param>
        /// <param name="lastName"></param>
        /// <param name="academicLevel"></param>
        /// <param name="groupName"></param>
        public static void Login(string firstName, string lastName, string academicLevel, string groupName)
        {
            // No check is made for an existing entry with the same names, so logging in twice adds
            // a second, separate account to the list.
            CurrentAccount = new Account()
            {
                FirstName = firstName,
                LastName = lastName,
                AcademicLevel = academicLevel,
                GroupName = groupName
            };

            ActiveAccounts.Add(CurrentAccount);
            ActionRegistry.RecordLogin(CurrentAccount);
        }

        public static void Logout(Account account, Action<string> updateLoginBox)
        {
            // Remove does nothing if the account is not in the list, but the current-account check
            // below still runs.
            ActiveAccounts.Remove(account);

            if(CurrentAccount == account)
            {
                if (ActiveAccounts.Count > 0)
                {
                    // The fallback is whatever account sits at index 0, the earliest remaining
                    // entry, not the most recently used one.
                    CurrentAccount = ActiveAccounts[0];
                    updateLoginBox(CurrentAccount.FirstName + " " + CurrentAccount.LastName);
                }
                else
                {
                    CurrentAccount = null;
                    updateLoginBox("Login");
                }
            }
        }

        public static void MakeActiveAccount(Account account, Action<string> updateLoginBox)
        {
            // The account is not added to ActiveAccounts here.
            CurrentAccount = account;
            updateLoginBox(CurrentAccount.FirstName + " " + CurrentAccount.LastName);
            ActionRegistry.RecordLogin(CurrentAccount);
        }

        public static void RestoreActiveAccounts(string activeAccountsString)
        {
            // An empty string is what SerializeActiveAccounts returns for an empty list, so
            // restoring it leaves the current list as it is.
            if (activeAccountsString == string.Empty)
            {
                return;
            }

            // This outer decode is outside the try block, so a malformed string throws
            // FormatException to the caller before ActiveAccounts is touched.
            byte[] activeAccountsArray = Convert.FromBase64String(activeAccountsString);
            string activeAccountsText = Encoding.UTF8.GetString(activeAccountsArray);

            ObservableCollection<Account> restoredAccounts = new ObservableCollection<Account>();

            foreach (string line in activeAccountsText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Encoded fields hold only Base64 characters or "-", so a comma can only be a
                // separator.
                string[] fields = line.Split(',');
                if (fields.Length != 4)
                {
                    continue;
                }

                try
                {
                    restoredAccounts.Add(new Account()
                    {
                        FirstName = DecodeField(fields[0]),
                        LastName = DecodeField(fields[1]),
                        GroupName = DecodeField(fields[2]),
                        AcademicLevel = DecodeField(fields[3])
                    });
                }
                catch (FormatException)
                {
                    // Skip entries that cannot be read
                }
            }

            // The collection instance is replaced rather than refilled, so handlers subscribed to
            // the old collection stop seeing changes, and CurrentAccount is not reset.
            ActiveAccounts = restoredAccounts;
        }

        public static string SerializeActiveAccounts()
        {
            if (ActiveAccounts.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder activeAccountsText = new StringBuilder();

            foreach (Account account in ActiveAccounts)
            {
                // If every entry is null, the builder stays empty and the method returns the
                // Base64 form of zero bytes, which is an empty string.
                if (account == null)
                {
                    continue;
                }

                activeAccountsText.Append(EncodeField(account.FirstName)).Append(',')
                    .Append(EncodeField(account.LastName)).Append(',')
                    .Append(EncodeField(account.GroupName)).Append(',')
                    .Append(EncodeField(account.AcademicLevel)).Append('\n');
            }

            byte[] activeAccountsByteArray = Encoding.UTF8.GetBytes(activeAccountsText.ToString());

            return Convert.ToBase64String(activeAccountsByteArray);
        }

        #endregion

        #region Private helper functions

        private static string EncodeField(string value)
        {
            // "-" marks null and cannot clash with an encoded value because '-' is not in the
            // Base64 alphabet; for example, "Ann" encodes as "QW5u".
            return value == null ? "-" : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private static string DecodeField(string value)
        {
            return value == "-" ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        #endregion

        #region Public variables

        /// <summary>
        /// Null when nobody is logged in; ActionRegistry.SubmitRegistry checks this before posting.
        /// </summary>
        public static Account CurrentAccount;

        public static ObservableCollection<Account> ActiveAccounts = new ObservableCollection<Account>();

        #endregion
    }
}
