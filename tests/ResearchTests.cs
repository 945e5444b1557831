/*
 * Exercises the static AccountManager and ActionRegistry together: logging in, switching and
 * logging out accounts, saving and restoring the account list, and the timestamped records that
 * SubmitRegistry hands to a post function. Each test starts from an empty account list with delete
 * recording on, and captures the login-box text and the posted log through callbacks.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ResearchLibrary;
using Xunit;

// AccountManager and ActionRegistry are static: these tests share one class so that they never run in parallel.
public class ResearchTests
{
    private string _loginBox;
    private string _posted;

    /// <summary>
    /// xUnit builds a new instance for each test, so this resets the shared static state; delete
    /// recording is switched back on because DeletionsAreNotRecordedWhileSwitchedOff turns it off.
    /// </summary>
    public ResearchTests() {
        AccountManager.ActiveAccounts.Clear();
        AccountManager.CurrentAccount = null;
        ActionRegistry.EnableDeleteRecording();
    }

    private void Submit() {
        // Cleared first so that a submit which posts nothing leaves null, as
        // SubmitWhenNotLoggedInPostsNothing expects.
        _posted = null;
        ActionRegistry.SubmitRegistry(log => { _posted = log; return Task.CompletedTask; });
    }

    [Fact]
    public void AccountsLogInSwitchAndLogOut() {
        AccountManager.Login("Ada", "Lovelace", "Graduate", "Group 1");
        var ada = AccountManager.CurrentAccount;
        AccountManager.Login("Alan", "Turing", "Undergraduate", "Group 2");
        var alan = AccountManager.CurrentAccount;
        // Each Login appends its account and makes it the current one.
        Assert.Equal(new[] { ada, alan }, AccountManager.ActiveAccounts);
        AccountManager.MakeActiveAccount(ada, text => _loginBox = text);
        Assert.Same(ada, AccountManager.CurrentAccount);
        Assert.Equal("Ada Lovelace", _loginBox);
        // Logging out the current account moves to the remaining one and shows its name.
        AccountManager.Logout(ada, text => _loginBox = text);
        Assert.Same(alan, AccountManager.CurrentAccount);
        Assert.Equal("Alan Turing", _loginBox);
    }

    [Fact]
    public void LogoutOfTheCurrentAccountWithNoneLeftShowsLogin() {
        AccountManager.Login("Ada", "Lovelace", "Graduate", "Group 1");
        AccountManager.Logout(AccountManager.CurrentAccount, text => _loginBox = text);
        Assert.Null(AccountManager.CurrentAccount);
        Assert.Empty(AccountManager.ActiveAccounts);
        Assert.Equal("Login", _loginBox);
    }

    [Fact]
    public void SavedAccountListRestoresEveryField() {
        // A comma inside the group name, and null last and group names, must all survive the save
        // and the restore.
        AccountManager.Login("Ada", "Lovelace", "Graduate", "Group, 1");
        AccountManager.Login("Alan", null, "Undergraduate", null);
        string saved = AccountManager.SerializeActiveAccounts();
        AccountManager.ActiveAccounts.Clear();
        AccountManager.RestoreActiveAccounts(saved);
        Assert.Equal(new[] { "Ada,Lovelace,Group, 1,Graduate", "Alan,,,Undergraduate" },
            AccountManager.ActiveAccounts.Select(a => $"{a.FirstName},{a.LastName},{a.GroupName},{a.AcademicLevel}"));
        // The empty fields in the comparison above are nulls, not empty strings.
        Assert.Null(AccountManager.ActiveAccounts[1].LastName);
        Assert.Null(AccountManager.ActiveAccounts[1].GroupName);
    }

    [Fact]
    public void RestoreOfEmptyTextKeepsTheListAndSkipsMalformedLines() {
        AccountManager.Login("Ada", "Lovelace", "Graduate", "Group 1");
        // Empty text restores nothing and leaves the current list in place.
        AccountManager.RestoreActiveAccounts(string.Empty);
        Assert.Single(AccountManager.ActiveAccounts);
        string good = AccountManager.SerializeActiveAccounts();
        // The saved list is Base64 of UTF-8 text; a line with only two comma-separated fields is
        // put before its lines, and the restore must keep only Ada.
        string text = "QUxhbg==,VHVyaW5n\n" + System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(good));
        AccountManager.RestoreActiveAccounts(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)));
        Assert.Equal("Ada", Assert.Single(AccountManager.ActiveAccounts).FirstName);
    }

    [Fact]
    public void RecordsAreTimestampedAndSubmitted() {
        AccountManager.Login("Ada", "Lovelace", "Graduate", "Group 1");
        ActionRegistry.RecordMakeActivity(3, null, 1, "Main");
        ActionRegistry.RecordCopyActivity(-1, "While", 2, "Main");
        ActionRegistry.RecordDeleteActivity(3, null, 1, "Main");
        ActionRegistry.RecordChangeText(3, null, 1, "a", "b");
        ActionRegistry.RecordSaveAs("f.viple");
        ActionRegistry.RecordOpen("g.viple");
        ActionRegistry.RecordStartOver();
        ActionRegistry.RecordRun();
        ActionRegistry.RecordVerify("Custom");
        ActionRegistry.RecordSyntaxErrors();
        ActionRegistry.RecordException(new InvalidOperationException("boom"));
        Submit();
        string[] lines = _posted.Split(Environment.NewLine);
        // Records from earlier tests may come before this test's, so the search starts from the
        // last Ada login record.
        int first = Array.FindLastIndex(lines, line => line.EndsWith("]LOGIN~Ada~Lovelace~Group 1~Graduate"));
        Assert.Equal(new[] { "LOGIN~Ada~Lovelace~Group 1~Graduate", "MAKE~3~1~Main", "COPY~While~2~Main", "DELETE~3~1~Main", "TYPE~3~1~a~b",
            "SAVE~f.viple", "OPEN~g.viple", "NEW", "RUN", "VERIFY~Custom", "SYNTAX_ERRORS", "EXCEPTION~InvalidOperationException~boom" },
            lines.Skip(first).Take(12).Select(line => Regex.Match(line, @"^\[\d{14}\](.*)$").Groups[1].Value));
    }

    [Fact]
    public void DeletionsAreNotRecordedWhileSwitchedOff() {
        AccountManager.Login("Ada", "Lovelace", "Graduate", "Group 1");
        ActionRegistry.DisableDeleteRecording();
        ActionRegistry.RecordDeleteActivity(-1, "Unrecorded", 7, "Main");
        ActionRegistry.EnableDeleteRecording();
        ActionRegistry.RecordDeleteActivity(-1, "Recorded", 8, "Main");
        Submit();
        Assert.DoesNotContain("DELETE~Unrecorded", _posted);
        Assert.Contains("DELETE~Recorded~8~Main", _posted);
    }

    [Fact]
    public void SubmitWhenNotLoggedInPostsNothing() {
        // With no account logged in, SubmitRegistry does not call the post function.
        ActionRegistry.RecordRun();
        Submit();
        Assert.Null(_posted);
    }
}
