/*
 * Checks the pi-calculus models of the verifier example and of small hand-built models: how a
 * model prints, what ThreadSafetyVerifier reports, which rules SemanticLogicVerifier generates and
 * how it verifies a logic file against a model. Models are built with Program's Unit, Link and
 * Chain after ResetIDs, so channel names restart at a0. Each logic line is a precondition, a
 * postcondition and a quoted message separated by semicolons, with a key after a fourth semicolon
 * for key-press rules; a ~ before a postcondition negates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SemanticVerifier;
using Xunit;
using static SemanticVerifier.PiCalculus;

// The channel ID counter is static: these tests share one class so that they never run in parallel.
public class VerifierTests
{
    /// <summary>
    /// The verifier reads its rules from a path, so the text goes to a temporary file; the result
    /// is the error text, empty when every rule holds.
    /// </summary>
    private static string Verify(PiCalculus model, string logic) {
        string logicFile = Path.GetTempFileName();
        File.WriteAllText(logicFile, logic);
        return new SemanticLogicVerifier(model, logicFile, Evaluators.Eval, Evaluators.PartialEval).Verify();
    }

    /// <summary>
    /// ThreadSafetyVerifier prints its findings, so the console is redirected for the call and
    /// restored even if it throws.
    /// </summary>
    private static string RaceCheck(PiCalculus model) {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try {
            new ThreadSafetyVerifier(model).Verify();
        }
        finally {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    // count starts at 0 and goes through a While loop (a Merge and an If) by the given step while below 3.
    private static PiCalculus LoopModel(string step) {
        ResetIDs();
        var start = Program.Unit(Data, 0);
        var merge = Program.Unit(Merge, null);
        var loop = Program.Unit(If, new List<string> { "state.count < 3" });
        Program.Chain(start, Program.Unit(Variable, "count"), merge, loop);
        // Branch 0 of the If is the loop body back to the Merge, -1 its else.
        Program.Link(loop, Program.Chain(Program.Unit(Calculate, step), Program.Unit(Variable, "count"), merge), 0);
        Program.Link(loop, Program.Unit(Data, "done"), -1);
        return new PiCalculus(new Dictionary<string, Type> { ["count"] = typeof(int) }, new List<PiCalculusUnit> { start });
    }

    // A Switch on the given value with cases 1 and 2 and a default, each setting name.
    private static PiCalculus SwitchModel(int value) {
        ResetIDs();
        var start = Program.Unit(Data, value);
        var choose = Program.Unit(Switch, new List<string> { "1", "2" });
        Program.Link(start, choose);
        // Case branches are the list's indexes, 0 for "1" and 1 for "2"; -1 is the default.
        Program.Link(choose, Program.Chain(Program.Unit(Data, "one"), Program.Unit(Variable, "name")), 0);
        Program.Link(choose, Program.Chain(Program.Unit(Data, "two"), Program.Unit(Variable, "name")), 1);
        Program.Link(choose, Program.Chain(Program.Unit(Data, "other"), Program.Unit(Variable, "name")), -1);
        return new PiCalculus(new Dictionary<string, Type> { ["name"] = typeof(string) }, new List<PiCalculusUnit> { start });
    }

    [Fact]
    public void ModelPrintsAsPiCalculus() {
        // Channels are numbered in Link order: the first Chain makes a0 to a4, the loop body's
        // inner Chain a5 and a6 before its outer Link a7, then the else a8 and the key presses a9
        // to a12. A Merge prints with ! and an If as if-then-else over its branch channels.
        Assert.Equal(string.Join(Environment.NewLine, new[] {
            "x = idle.a0<x>",
            "!KeyPress(w).a9<x>",
            "!KeyPress(s).a11<x>",
            "a0(x).status = x.a1<x>",
            "a9(x).x = moving.a10<x>",
            "a11(x).x = stopped.a12<x>",
            "a1(x).x = 0.a2<x>",
            "a10(x).status = x",
            "a12(x).status = x",
            "a2(x).count = x.a3<x>",
            "!a3(x).a4<x>",
            "a4(x).if state.count < 3 then a7<x> else a8<x> ",
            "a7(x).x = Compute(state.count + 1).a5<x>",
            "a8(x).x = counted",
            "a5(x).count = x.a6<x>",
            "" }), Program.BuildModel().ToString());
    }

    [Fact]
    public void RaceCheckFindsAVariableUsedPreviouslyInAnotherThread() {
        // status is written by the start thread and by the w and s key-press threads.
        Assert.Contains("Race condition with variable used previously in another thread: status", RaceCheck(Program.BuildModel()));
    }

    [Fact]
    public void RaceCheckFindsTwoThreadsWritingOneVariableAndPassesOneThread() {
        ResetIDs();
        var first = Program.Unit(Data, 1);
        var second = Program.Unit(Data, 2);
        Program.Chain(first, Program.Unit(Variable, "x"));
        Program.Chain(second, Program.Unit(Variable, "x"));
        var variables = new Dictionary<string, Type> { ["x"] = typeof(int) };
        // Two heads writing x race; the first head alone is reported race-free.
        string twoThreads = RaceCheck(new PiCalculus(variables, new List<PiCalculusUnit> { first, second }));
        Assert.Contains("Race condition with variable used concurrently in another thread: x", twoThreads);
        Assert.DoesNotContain("No race conditions found.", twoThreads);
        string oneThread = RaceCheck(new PiCalculus(variables, new List<PiCalculusUnit> { first }));
        Assert.Contains("No race conditions found.", oneThread);
        Assert.DoesNotContain("Race condition", oneThread);
    }

    [Fact]
    public void RulesGiveInitialValueAssignmentsAndKeyPresses() {
        PiCalculus model = Program.BuildModel();
        // The loop is followed until it stops, giving one rule per value of count; each key-press
        // rule starts from the status the previous one left.
        Assert.Equal(string.Join(Environment.NewLine, new[] {
            "true;state.status == \"idle\";\"You must initialize your status to the initial value (idle).\"",
            "state.status == \"idle\";state.count == 0;\"After setting status to idle, count must then be set to 0.\"",
            "state.count == 0;state.count == 1;\"After setting count to 0, count must then be set to 1.\"",
            "state.count == 1;state.count == 2;\"After setting count to 1, count must then be set to 2.\"",
            "state.count == 2;state.count == 3;\"After setting count to 2, count must then be set to 3.\"",
            "state.status == \"idle\";state.status == \"moving\";\"If the state is idle and w occurs, the state should become moving.\";w",
            "state.status == \"moving\";state.status == \"stopped\";\"If the state is moving and s occurs, the state should become stopped.\";s"
        }), new SemanticLogicVerifier(model, null, Evaluators.Eval, Evaluators.PartialEval).GenerateRules());
    }

    [Fact]
    public void RulesFollowEachKeyPressThatSetsAValueAndNeedNoVariables() {
        ResetIDs();
        var start = Program.Unit(Data, "idle");
        Program.Chain(start, Program.Unit(Variable, "status"));
        var pressW = Program.Unit(KeyPressEvent, "w");
        Program.Chain(pressW, Program.Unit(Data, "moving"), Program.Unit(Variable, "status"));
        var pressQ = Program.Unit(KeyPressEvent, "q");
        Program.Chain(pressQ, Program.Unit(Data, "quit"));
        var model = new PiCalculus(new Dictionary<string, Type> { ["status"] = typeof(string) }, new List<PiCalculusUnit> { start, pressW, pressQ });
        // q sets only a value and no variable, so it gives no rule, while w is followed again from
        // moving and stays moving.
        Assert.Equal(string.Join(Environment.NewLine, new[] {
            "true;state.status == \"idle\";\"You must initialize your status to the initial value (idle).\"",
            "state.status == \"idle\";state.status == \"moving\";\"If the state is idle and w occurs, the state should become moving.\";w",
            "state.status == \"moving\";state.status == \"moving\";\"If the state is moving and w occurs, the state should become moving.\";w"
        }), new SemanticLogicVerifier(model, null, Evaluators.Eval, Evaluators.PartialEval).GenerateRules());
        var calculation = Program.Unit(Data, 1);
        Program.Chain(calculation, Program.Unit(Calculate, "value + 1"));
        model = new PiCalculus(new Dictionary<string, Type>(), new List<PiCalculusUnit> { calculation });
        // With no variables there is nothing to check and the rules are empty.
        Assert.Equal("", new SemanticLogicVerifier(model, null, Evaluators.Eval, Evaluators.PartialEval).GenerateRules());
    }

    [Fact]
    public void VerifyPassesGeneratedRulesAndReportsAnUnmetPostcondition() {
        PiCalculus model = Program.BuildModel();
        string rules = new SemanticLogicVerifier(model, null, Evaluators.Eval, Evaluators.PartialEval).GenerateRules();
        // The leading // line is passed over, so the generated rules verify without error.
        Assert.Equal("", Verify(Program.BuildModel(), "// generated\n" + rules));
        // Only the w rule has "moving" right before its message, so only its postcondition
        // changes.
        string wrong = rules.Replace("state.status == \"moving\";\"If", "state.status == \"running\";\"If");
        // Conditions count from 0, as the next test shows, so condition 6 is the s rule, which
        // follows the failed w rule.
        Assert.Equal("Error: If the state is idle and w occurs, the state should become moving." + Environment.NewLine
            + "Unable to check condition 6." + Environment.NewLine, Verify(Program.BuildModel(), wrong));
    }

    [Fact]
    public void PreconditionThatIsNotTrueCannotBeChecked() {
        // The second rule's precondition count == 99 never holds in the model, so it is reported
        // as not checkable rather than as an error.
        Assert.Equal("Unable to check condition 1." + Environment.NewLine,
            Verify(LoopModel("state.count + 1"), "true;state.count == 0;\"\"\nstate.count == 99;state.count == 1;\"never checked\""));
    }

    [Fact]
    public void NegatedPostconditionMustNeverHold() {
        // SwitchModel(2) sets name to two, so only the first negated rule fails; one is never set.
        Assert.Equal("Error: name must never be two." + Environment.NewLine,
            Verify(SwitchModel(2), "true;~state.name == \"two\";\"name must never be two.\"\ntrue;~state.name == \"one\";\"name must never be one.\""));
    }

    [Fact]
    public void FailedCheckReportsItsMessageAndLeavesNoStateBehind() {
        string[] rules = new SemanticLogicVerifier(Program.BuildModel(), null, Evaluators.Eval, Evaluators.PartialEval).GenerateRules().Split(Environment.NewLine);
        // Turning the second generated rule's 0 into 5 makes count's expected value wrong; the
        // error carries the changed message.
        Assert.Equal("Error: After setting status to idle, count must then be set to 5." + Environment.NewLine,
            Verify(Program.BuildModel(), rules[0] + "\n" + rules[1].Replace("0", "5")));
        Assert.Equal("Error: never 2" + Environment.NewLine,
            Verify(LoopModel("state.count + 1"), "true;~state.count == 2;\"never 2\"\ntrue;state.count == 3;\"reaches 3\""));
    }

    [Fact]
    public void LoopThatDoesNotConvergeStopsVerification() {
        // Subtracting 1 keeps count below 3 forever; the verifier reports the loop condition and
        // stops rather than checking the rule.
        Assert.Equal("Loop invariant may not converge: state.count < 3 3 4" + Environment.NewLine,
            Verify(LoopModel("state.count - 1"), "true;state.count == 3;\"count must reach 3.\""));
    }

    [Fact]
    public void SwitchTakesTheMatchingCaseElseTheDefault() {
        Assert.Equal("", Verify(SwitchModel(2), "true;state.name == \"two\";\"the switch must take case 2.\""));
        // 5 matches neither case, so the default's branch sets name to other.
        Assert.Equal("", Verify(SwitchModel(5), "true;state.name == \"other\";\"the switch must take its default.\""));
    }

    [Fact]
    public void JoinAfterAnIfBranchWaitsForBothInputs() {
        ResetIDs();
        var first = Program.Unit(Data, 1);
        var check = Program.Unit(If, new List<string> { "value == 1" });
        var second = Program.Unit(Data, 2);
        var join = Program.Unit(Join, new List<string> { "a", "b" });
        Program.Link(first, check);
        Program.Link(check, join, 0);
        Program.Chain(second, Program.Unit(Calculate, "value"), join);
        // Join inputs are keyed 0 and 1: the If's branch 0 channel and join.Previous, which the
        // later Chain from Calculate overwrote. value == 1 holds, so both inputs arrive and their
        // sum, 1 + 2, sets sum to 3.
        join.JoinPrevious = new Dictionary<int, PiCalculusChannel> { [0] = check.IfSwitchNext[0][0], [1] = join.Previous };
        Program.Chain(join, Program.Unit(Calculate, "(int)value[\"a\"] + (int)value[\"b\"]"), Program.Unit(Variable, "sum"));
        var model = new PiCalculus(new Dictionary<string, Type> { ["sum"] = typeof(int) }, new List<PiCalculusUnit> { first, second });
        Assert.Equal("", Verify(model, "true;state.sum == 3;\"the join must add both inputs.\""));
    }
}
