// Replacement for the maker's Itminus.FSharpExtensions package (not served): only the members this project calls.
using Microsoft.FSharp.Core;

namespace Itminus.FSharpExtensions;

public static class FSharpResultFactory
{
    public static FSharpResult<T, E> ToOkResult<T, E>(T value) => FSharpResult<T, E>.NewOk(value);
    public static FSharpResult<T, E> ToErrResult<T, E>(E error) => FSharpResult<T, E>.NewError(error);
}

public static class FSharpResultExtensions
{
    public static async Task<FSharpResult<U, E>> Select<T, U, E>(this Task<FSharpResult<T, E>> task, Func<T, U> selector)
    {
        var r = await task;
        return r.IsOk ? FSharpResult<U, E>.NewOk(selector(r.ResultValue)) : FSharpResult<U, E>.NewError(r.ErrorValue);
    }

    public static async Task<FSharpResult<V, E>> SelectMany<T, U, V, E>(this Task<FSharpResult<T, E>> task, Func<T, Task<FSharpResult<U, E>>> binder, Func<T, U, V> projector)
    {
        var r = await task;
        if (r.IsError) return FSharpResult<V, E>.NewError(r.ErrorValue);
        var u = await binder(r.ResultValue);
        return u.IsOk ? FSharpResult<V, E>.NewOk(projector(r.ResultValue, u.ResultValue)) : FSharpResult<V, E>.NewError(u.ErrorValue);
    }

    public static FSharpResult<T, E2> SelectError<T, E, E2>(this FSharpResult<T, E> r, Func<E, E2> selector) =>
        r.IsOk ? FSharpResult<T, E2>.NewOk(r.ResultValue) : FSharpResult<T, E2>.NewError(selector(r.ErrorValue));

    public static async Task<FSharpResult<T, E2>> SelectError<T, E, E2>(this Task<FSharpResult<T, E>> task, Func<E, E2> selector) => (await task).SelectError(selector);

    public static Task<FSharpResult<T, E>> ToTask<T, E>(this FSharpResult<T, E> r) => Task.FromResult(r);

    public static async Task<FSharpResult<T, E>> MapNullableToResult<T, E>(this Task<T?> task, Func<E> onNull) where T : class =>
        await task is T value ? FSharpResult<T, E>.NewOk(value) : FSharpResult<T, E>.NewError(onNull());

    public static FSharpResult<Unit, E> MustTrue<E>(this bool condition, Func<E> onFalse) =>
        condition ? FSharpResult<Unit, E>.NewOk(null!) : FSharpResult<Unit, E>.NewError(onFalse());
}
