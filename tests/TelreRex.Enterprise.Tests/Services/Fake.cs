/*
 * Builds interface fakes on DispatchProxy. Create makes the proxy through the generic
 * DispatchProxy.Create and then sets its handler and call queue. Invoke records each method name,
 * then returns the handler's answer or a default built from the return type. Nested fakes share
 * the parent's handler and queue, so a single queue records calls across the whole chain.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace TelreRex.Enterprise.Tests.Services;

/// <summary>
/// Interface fakes: a handler answers the calls it knows (by method name); other calls get an
/// empty answer (completed task, true, nested fake for interfaces). Every call is recorded.
/// </summary>
public class Fake : DispatchProxy
{
    private Func<string, object?[], object?>? _handler;
    private ConcurrentQueue<string> _calls = new();

    public static T Create<T>(Func<string, object?[], object?>? handler = null, ConcurrentQueue<string>? calls = null)
        where T : class => (T)Create(typeof(T), handler, calls ?? new());

    private static object Create(Type type, Func<string, object?[], object?>? handler, ConcurrentQueue<string> calls)
    {
        var proxy = (Fake)typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create), 2, Type.EmptyTypes)!
            .MakeGenericMethod(type, typeof(Fake)).Invoke(null, null)!;
        proxy._handler = handler;
        proxy._calls = calls;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        _calls.Enqueue(method!.Name);
        var answer = _handler?.Invoke(method.Name, args ?? []);
        // A null answer counts as unhandled, so a handler cannot make a method return null; it
        // gets the default instead.
        if (answer != null)
            return answer;

        var type = method.ReturnType;
        if (type == typeof(Task))
            return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                .Invoke(null, [Default(type.GetGenericArguments()[0])]);
        return Default(type);

        // Task<T> results wrap this same default, so a Task<bool> method completes with true.
        object? Default(Type t) => t == typeof(void) ? null
            : t == typeof(bool) ? true
            : t.IsInterface ? Create(t, _handler, _calls)
            : t.IsValueType ? Activator.CreateInstance(t) : null;
    }
}
