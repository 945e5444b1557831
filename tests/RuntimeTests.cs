/*
 * Builds small programs of runtime actions with ThreadBuilder, runs them on RuntimeStarter and
 * checks loops, joins, switches, merges, custom actions, events, Break and StopProgram. Most
 * programs end in a Finish step that stores the value reaching it and sets _done, which the test
 * waits on with a timeout; errors the runtime reports are gathered in _errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using VIPLE_Runtime;
using VIPLE_Runtime.Actions;
using Xunit;

public class RuntimeTests
{
    /// <summary>
    /// Bounds every wait so that a program that hangs fails its test rather than blocking the run.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly ThreadBuilder _builder = new ThreadBuilder();
    private readonly ConcurrentQueue<object> _errors = new ConcurrentQueue<object>();
    private readonly ManualResetEventSlim _done = new ManualResetEventSlim();
    private object _result;

    /// <summary>
    /// Adapts a one-argument function to BasicAction's signature, ignoring the custom and global
    /// stacks.
    /// </summary>
    private static BasicAction Step(int id, Func<object, object> function) {
        return new BasicAction(id, (input, custom, global) => function(input));
    }

    // The activity function of a custom activity pushes its variables; its ExitCustomAction pops them.
    private static Func<object, Stack<object>, Stack<object>, object> PushVariables() {
        return (input, custom, global) => { custom.Push(new Dictionary<string, object>()); return null; };
    }

    // The last step of a test program: keeps the value that reaches it and signals the test.
    private BasicAction Finish(int id) {
        return Step(id, input => { _result = input; _done.Set(); return input; });
    }

    // Registers the custom activity "Double", whose body doubles the value.
    private void RegisterDouble() {
        // Ids from 100 keep the body apart from the main program's actions.
        var multiply = Step(100, input => (int)input * 2);
        Chain(multiply, new ExitCustomAction(101));
        _builder.RegisterCustomActionThread("Double", multiply);
    }

    /// <summary>
    /// Each head gets its own thread; the runtime reports errors into _errors and starts with an
    /// empty global dictionary.
    /// </summary>
    private RuntimeStarter Run(params ActionBase[] heads) {
        foreach (var head in heads) {
            _builder.CreateNewThread(head);
        }
        var runtime = new RuntimeStarter(_builder, _errors.Enqueue, new Dictionary<string, object>());
        runtime.RunProgram();
        return runtime;
    }

    private void Chain(params ActionBase[] actions) {
        for (int i = 1; i < actions.Length; i++) {
            _builder.AddNextAction(actions[i - 1], actions[i]);
        }
    }

    [Fact]
    public void ProgramLoopsJoinsSwitchesAndMerges() {
        object joined = null;
        var start = Step(1, _ => 0);
        var join = new JoinAction(8, new[] { "count", "name" }, new[] { 5, 6 });
        // The While runs its body for 0, 1 and 2 and exits with 3, which Step 5 passes to the join
        // under "count"; the join names its inputs by the ids of the actions feeding it, 5 and 6.
        Chain(start, new EnterWhileAction(2, (input, custom, global) => (int)input < 3), Step(3, input => (int)input + 1), new EndWhileAction(4), Step(5, input => input), join);
        var name = Step(6, _ => "loop");
        var choose = new SwitchAction(9, (input, custom, global) => {
            joined = input;
            // Branch 1 when count is 3; the merge then passes on whichever branch ran.
            return (int)((Dictionary<string, object>)input)["count"] == 3 ? 1 : 0;
        }, 2);
        Chain(name, join, choose);
        var wrong = Step(10, _ => "wrong branch");
        var right = Step(11, _ => "right branch");
        _builder.AddNextAction(choose, wrong, 0);
        _builder.AddNextAction(choose, right, 1);
        var merge = new MergeAction(12);
        Chain(wrong, merge);
        Chain(right, merge, Finish(13));
        Run(start, name);
        Assert.True(_done.Wait(Timeout));
        Assert.Equal(new Dictionary<string, object> { ["count"] = 3, ["name"] = "loop" }, joined);
        Assert.Equal("right branch", _result);
    }

    [Fact]
    public void CustomActionsRunTheirBodiesAndCustomEventsStartTheirHandlers() {
        RegisterDouble();
        var handler = new EventAction(50);
        Chain(handler, Finish(51));
        _builder.RegisterCustomEventThread("Ping", handler);
        var start = Step(1, _ => 4);
        // 4 is doubled twice to 16; the custom event then starts the Ping handler, which hands 16
        // on to Finish.
        Chain(start, new CustomAction(2, PushVariables(), "Double"), new CustomAction(3, PushVariables(), "Double"), new CustomEventAction(4, "Ping"));
        Run(start);
        Assert.True(_done.Wait(Timeout));
        Assert.Equal(16, _result);
    }

    [Fact]
    public void EventThreadRunsItsHandlerAndStopProgramEndsEveryThread() {
        int calls = 0;
        Thread looping = null;
        var reached = new ManualResetEventSlim();
        var gate = new ManualResetEventSlim();
        var start = Step(1, _ => 0);
        // The first pass through the body blocks on gate, so StopProgram is called while the loop
        // thread waits inside it.
        var body = Step(3, input => { calls++; looping = Thread.CurrentThread; reached.Set(); gate.Wait(Timeout); return input; });
        Chain(start, new EnterWhileAction(2, (input, custom, global) => true), body, new EndWhileAction(4));
        var runtime = Run(start);
        var keyPress = new EventAction(10);
        Chain(keyPress, Finish(11));
        // The event thread hands the key, 'w', to its handler's first action.
        runtime.StartEventThread(keyPress, "KeyPress", 'w');
        Assert.True(_done.Wait(Timeout));
        Assert.Equal('w', _result);
        Assert.True(reached.Wait(Timeout));
        runtime.StopProgram();
        gate.Set();
        Assert.True(looping.Join(Timeout));
        // Once released, the loop thread ends without another pass, so the body ran exactly once.
        Assert.Equal(1, calls);
    }

    [Fact]
    public void BreakLeavesTheLoopThroughItsEndWhile() {
        var start = Step(1, _ => 0);
        var check = new SwitchAction(4, (input, custom, global) => (int)input == 2 ? 1 : 0, 2);
        // The count goes to 1, then 2; at 1 the Switch takes branch 0 back through the EndWhile,
        // at 2 it takes the Break.
        Chain(start, new EnterWhileAction(2, (input, custom, global) => true), Step(3, input => (int)input + 1), check);
        var endLoop = new EndWhileAction(6);
        var leave = new BreakAction(5);
        _builder.AddNextAction(check, endLoop, 0);
        _builder.AddNextAction(check, leave, 1);
        // The Break continues at the EndWhile, which leaves the loop to Finish with 2 and reports
        // no error.
        Chain(leave, endLoop, Finish(7));
        Run(start);
        Assert.True(_done.Wait(Timeout));
        Assert.Equal(2, _result);
        Assert.Empty(_errors);
    }

    [Fact]
    public void SwitchReturningNullEndsTheThread() {
        Thread switching = null;
        bool branchRan = false;
        var switched = new ManualResetEventSlim();
        // Returning null chooses no branch: the switching thread ends, and the test joins it
        // before checking that branch 0 never ran.
        var choose = new SwitchAction(1, (input, custom, global) => { switching = Thread.CurrentThread; switched.Set(); return null; }, 1);
        _builder.AddNextAction(choose, Step(2, input => branchRan = true), 0);
        Run(choose);
        Assert.True(switched.Wait(Timeout));
        Assert.True(switching.Join(Timeout));
        Assert.False(branchRan);
    }

    [Fact]
    public void EndWhileWithoutWhileAndBreakOutsideWhileReportAndGoOn() {
        // Counts both threads, which go on to their next step after the runtime reports the
        // misplaced EndWhile and Break.
        var done = new CountdownEvent(2);
        var endLoop = new EndWhileAction(1);
        var leave = new BreakAction(3);
        Chain(endLoop, Step(2, input => done.Signal()));
        Chain(leave, Step(4, input => done.Signal()));
        Run(endLoop, leave);
        Assert.True(done.Wait(Timeout));
        Assert.Contains("Reached an EndWhile with no While to jump back to.", _errors);
        Assert.Contains("Reached a Break outside of a While loop (ignoring Break).", _errors);
    }

    [Fact]
    public void CustomActionAfterAServiceActionRunsTheRegisteredThread() {
        var triple = Step(200, input => (int)input * 3);
        Chain(triple, new ExitCustomAction(201));
        var service = new CustomServiceTemplate(new Dictionary<string, Type>(), new Dictionary<string, Type>(), null, new Dictionary<string, ActionBase> { ["Triple"] = triple });
        RegisterDouble();
        var start = Step(1, _ => 4);
        // The service action runs the Triple thread from its template, 4 to 12, and the custom
        // action that follows still finds the registered Double thread, 12 to 24.
        Chain(start, new CustomServiceAction(2, PushVariables(), "Triple", service), new CustomAction(3, PushVariables(), "Double"), Finish(4));
        Run(start);
        Assert.True(_done.Wait(Timeout));
        Assert.Equal(24, _result);
    }
}
