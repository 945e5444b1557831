using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using DynamicExpresso;

// The expression evaluators that the VIPLE editor hands to the SemanticLogicVerifier:
// `state.x` reads variable x of the dictionary and `value` is the incoming value.
public static class Evaluators
{
    private static readonly ExpressionType[] Comparisons = {
        ExpressionType.Equal, ExpressionType.NotEqual, ExpressionType.LessThan, ExpressionType.LessThanOrEqual, ExpressionType.GreaterThan, ExpressionType.GreaterThanOrEqual
    };

    private static Interpreter Interpreter(object value, Dictionary<string, object> variables) {
        IDictionary<string, object> state = new ExpandoObject();
        foreach (var variable in variables) {
            state[variable.Key] = variable.Value;
        }
        return new Interpreter().SetVariable("state", state, typeof(ExpandoObject)).SetVariable("value", value, value?.GetType() ?? typeof(object));
    }

    public static object Eval(string expression, object value, Dictionary<string, object> variables) {
        return Interpreter(value, variables).Eval(expression);
    }

    // For a binary comparison: its left value, its kind and its right value; else null.
    // A comparison of dynamic values (from `state`) is parsed as a call of a binary operation's call site.
    public static Tuple<object, ExpressionType, object> PartialEval(string expression, object value, Dictionary<string, object> variables) {
        Expression body = Interpreter(value, variables).Parse(expression).Expression;
        Tuple<object, ExpressionType, object> parts = null;
        if (body is BinaryExpression binary) {
            parts = Tuple.Create(Value(binary.Left), binary.NodeType, Value(binary.Right));
        }
        else if (body is InvocationExpression call && call.Arguments.Count == 3 && call.Arguments[0] is ConstantExpression { Value: CallSite { Binder: BinaryOperationBinder binder } }) {
            parts = Tuple.Create(Value(call.Arguments[1]), binder.Operation, Value(call.Arguments[2]));
        }
        return parts != null && Comparisons.Contains(parts.Item2) ? parts : null;
    }

    private static object Value(Expression expression) {
        return Expression.Lambda<Func<object>>(Expression.Convert(expression, typeof(object))).Compile()();
    }
}
