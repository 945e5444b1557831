/*
 * Main wires actions, each with an integer id and a delegate over the input, the custom-variable
 * stack and the global dictionary, into two threads and a custom activity body through one
 * ThreadBuilder, then hands the builder to RuntimeStarter. The two threads meet at a JoinAction,
 * whose result feeds a two-way SwitchAction. Each switch branch ends in a report action that sets
 * a shared event, so Main can tell whether the program reached an end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VIPLE_Runtime;
using VIPLE_Runtime.Actions;

// Builds a small program with ThreadBuilder, as the VIPLE editor does, and runs it with RuntimeStarter:
// thread 1 counts to 3 in a while loop, thread 2 doubles 10 in the custom activity "Double",
// a join pairs both results and a switch says which one is larger.
public static class Program
{
    public static void Main() {
        var done = new ManualResetEventSlim();
        var builder = new ThreadBuilder();

        var start = new BasicAction(1, (input, custom, global) => 0);
        // The condition holds for inputs 0, 1 and 2 and fails at 3, so after start's 0 count
        // prints 1, 2 and 3.
        var loop = new EnterWhileAction(2, (input, custom, global) => (int)input < 3);
        var count = new BasicAction(3, (input, custom, global) => {
            Console.WriteLine("count: {0}", (int)input + 1);
            return (int)input + 1;
        });
        var endLoop = new EndWhileAction(4);
        var afterLoop = new BasicAction(5, (input, custom, global) => {
            Console.WriteLine("left the loop with {0}", input);
            return input;
        });
        // Names pair with source ids in order: "count" comes from action 5 and "doubled" from
        // action 7, and the switch reads those keys.
        var join = new JoinAction(8, new[] { "count", "doubled" }, new[] { 5, 7 });
        builder.CreateNewThread(start);
        builder.AddNextAction(start, loop);
        builder.AddNextAction(loop, count);
        builder.AddNextAction(count, endLoop);
        builder.AddNextAction(endLoop, afterLoop);
        builder.AddNextAction(afterLoop, join);

        // The custom activity's function pushes its own variables; its ExitCustomAction pops them.
        var ten = new BasicAction(6, (input, custom, global) => 10);
        // The name "Double" must match the name passed to RegisterCustomActionThread.
        var callDouble = new CustomAction(7, (input, custom, global) => {
            custom.Push(new Dictionary<string, object>());
            return null;
        }, "Double");
        var multiply = new BasicAction(100, (input, custom, global) => {
            Console.WriteLine("Double: {0} * 2", input);
            return (int)input * 2;
        });
        var exitDouble = new ExitCustomAction(101);
        builder.AddNextAction(multiply, exitDouble);
        builder.RegisterCustomActionThread("Double", multiply);
        builder.CreateNewThread(ten);
        builder.AddNextAction(ten, callDouble);
        builder.AddNextAction(callDouble, join);

        var larger = new SwitchAction(9, (input, custom, global) => {
            var values = (Dictionary<string, object>)input;
            Console.WriteLine("joined: count {0}, doubled {1}", values["count"], values["doubled"]);
            // With count 3 and doubled 20, 3 > 20 is false, so branch 1 reports that doubled is
            // larger.
            return (int)values["count"] > (int)values["doubled"] ? 0 : 1;
        }, 2);
        // Both branches share this factory, so either one sets done.
        BasicAction Report(int id, string text) {
            return new BasicAction(id, (input, custom, global) => {
                Console.WriteLine(text);
                done.Set();
                return input;
            });
        }
        builder.AddNextAction(join, larger);
        builder.AddNextAction(larger, Report(10, "count is larger"), 0);
        builder.AddNextAction(larger, Report(11, "doubled is larger"), 1);

        var runtime = new RuntimeStarter(builder, error => Console.WriteLine("error: {0}", error), new Dictionary<string, object>());
        runtime.RunProgram();
        // The ten-second limit keeps Main from blocking forever if no report action runs.
        Console.WriteLine(done.Wait(TimeSpan.FromSeconds(10)) ? "program finished" : "program did not finish");
    }
}
