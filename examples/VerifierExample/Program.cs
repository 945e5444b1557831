using System;
using System.Collections.Generic;
using System.IO;
using SemanticVerifier;
using static SemanticVerifier.PiCalculus;

// Does the VIPLE editor's part: builds a model by hand, prints it as pi-calculus, checks it for races,
// generates its logic rules into a logic file and verifies the model against that file and against a wrong one.
public static class Program
{
    private static int _nextUnitID;

    public static PiCalculusUnit Unit(short type, object value) {
        return new PiCalculusUnit(++_nextUnitID) { Type = type, Value = value, Next = new List<PiCalculusChannel>() };
    }

    // Links from to to: through from's Next list, or through the given branch of an If or Switch.
    public static void Link(PiCalculusUnit from, PiCalculusUnit to, int branch = int.MinValue) {
        var channel = new PiCalculusChannel { Incoming = from, Outgoing = to };
        if (branch == int.MinValue) {
            from.Next.Add(channel);
        }
        else {
            from.IfSwitchNext ??= new Dictionary<int, List<PiCalculusChannel>>();
            from.IfSwitchNext.TryAdd(branch, new List<PiCalculusChannel>());
            from.IfSwitchNext[branch].Add(channel);
        }
        if (to.Type == Merge) {
            (to.MergePrevious ??= new List<PiCalculusChannel>()).Add(channel);
        }
        else {
            to.Previous = channel;
        }
    }

    public static PiCalculusUnit Chain(params PiCalculusUnit[] units) {
        for (int i = 1; i < units.Length; i++) {
            Link(units[i - 1], units[i]);
        }
        return units[0];
    }

    // status is set at start and by the w and s key presses; count goes to 3 in a While loop (a Merge and an If).
    public static PiCalculus BuildModel() {
        ResetIDs();
        var start = Unit(Data, "idle");
        var merge = Unit(Merge, null);
        var loop = Unit(If, new List<string> { "state.count < 3" });
        Chain(start, Unit(Variable, "status"), Unit(Data, 0), Unit(Variable, "count"), merge, loop);
        Link(loop, Chain(Unit(Calculate, "state.count + 1"), Unit(Variable, "count"), merge), 0);
        Link(loop, Unit(Data, "counted"), -1);
        var pressW = Unit(KeyPressEvent, "w");
        Chain(pressW, Unit(Data, "moving"), Unit(Variable, "status"));
        var pressS = Unit(KeyPressEvent, "s");
        Chain(pressS, Unit(Data, "stopped"), Unit(Variable, "status"));
        var variables = new Dictionary<string, Type> { ["status"] = typeof(string), ["count"] = typeof(int) };
        return new PiCalculus(variables, new List<PiCalculusUnit> { start, pressW, pressS });
    }

    public static void Main() {
        PiCalculus model = BuildModel();
        Console.WriteLine("Pi-calculus:");
        Console.WriteLine(model);
        Console.WriteLine("Race check:");
        new ThreadSafetyVerifier(model).Verify();

        string logicFile = Path.Combine(Path.GetTempPath(), "VerifierExample.logic.txt");
        string rules = new SemanticLogicVerifier(model, logicFile, Evaluators.Eval, Evaluators.PartialEval).GenerateRules();
        File.WriteAllText(logicFile, rules);
        Console.WriteLine();
        Console.WriteLine("Generated rules, written to {0}:", logicFile);
        Console.WriteLine(rules);

        string errors = new SemanticLogicVerifier(BuildModel(), logicFile, Evaluators.Eval, Evaluators.PartialEval).Verify();
        Console.WriteLine();
        Console.WriteLine("Verified against the generated rules: {0}", errors == "" ? "no errors" : errors);

        string wrongFile = Path.Combine(Path.GetTempPath(), "VerifierExample.wrong.txt");
        File.WriteAllText(wrongFile, rules.Replace("state.count == 3;\"After setting count to 2, count must then be set to 3.\"", "state.count == 4;\"After setting count to 2, count must then be set to 4.\""));
        errors = new SemanticLogicVerifier(BuildModel(), wrongFile, Evaluators.Eval, Evaluators.PartialEval).Verify();
        Console.WriteLine("Verified against a file that expects count to reach 4:");
        Console.Write(errors);
    }
}
