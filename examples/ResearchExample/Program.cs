using System;
using System.Linq;
using System.Threading.Tasks;
using ResearchLibrary;

// Does the VIPLE editor's part: logs two accounts in, records what they do, saves and restores the account list,
// logs one out and submits the research log through a post function that prints what it is given.
public static class Program
{
    public static void Main() {
        Action<string> loginBox = text => Console.WriteLine("login box: {0}", text);

        AccountManager.Login("Ada", "Lovelace", "Graduate", "Group 1");
        ActionRegistry.RecordMakeActivity(3, null, 1, "Main");
        ActionRegistry.RecordChangeText(3, null, 1, "", "state.count = 0");
        AccountManager.Login("Alan", "Turing", "Undergraduate", null);
        ActionRegistry.RecordMakeActivity(-1, "While", 2, "Main");
        ActionRegistry.RecordRun();
        ActionRegistry.RecordVerify("Custom");

        string saved = AccountManager.SerializeActiveAccounts();
        Console.WriteLine("saved account list: {0}", saved);
        AccountManager.RestoreActiveAccounts(saved);
        foreach (var account in AccountManager.ActiveAccounts) {
            Console.WriteLine("restored: {0} {1}, {2}, group {3}", account.FirstName, account.LastName, account.AcademicLevel, account.GroupName ?? "(none)");
        }

        AccountManager.MakeActiveAccount(AccountManager.ActiveAccounts.Last(), loginBox);
        AccountManager.Logout(AccountManager.CurrentAccount, loginBox);

        ActionRegistry.SubmitRegistry(log => {
            Console.WriteLine("posted log:");
            Console.Write(log);
            return Task.CompletedTask;
        });
    }
}
