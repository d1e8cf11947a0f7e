/*
 * Defines the error and response shapes: an ErrorInfo with a string code, a Resp that carries
 * either a result or an error, and extensions that turn values, FSharpResults and pages into
 * responses.
 */
using Microsoft.FSharp.Core;
using Itminus.FSharpExtensions;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.DAL;

namespace FenbeRen.Zero.Core
{
    public interface IDomainErr
    {
        ErrorInfo ToErrorInfo();
    }

    public record ErrorInfo(string Code, string Message) : IDomainErr
    {
        public static ErrorInfo MakeNew(string code, string message) => new(code, message);
        /// <summary>
        /// Without a code the error gets "400". A field error puts the field name in front, as in
        /// "SelectionCode: 不可为空".
        /// </summary>
        public static ErrorInfo MakeNew(string message) => new("400", message);
        public static ErrorInfo MakeFieldError(string field, string message) => new("400", $"{field}: {message}");
        public ErrorInfo ToErrorInfo() => this;
    }

    public class Resp<T>
    {
        public bool Success { get; set; }
        public T? Result { get; set; }
        public ErrorInfo? Error { get; set; }

        public static implicit operator Resp<T>(ErrorInfo error) => new() { Error = error };
        /// <summary>
        /// An Ok result gives Success true. An Error goes through the ErrorInfo conversion above,
        /// which leaves Success false and Result at its default.
        /// </summary>
        public static implicit operator Resp<T>(FSharpResult<T, ErrorInfo> r) => r.IsOk ? new Resp<T> { Success = true, Result = r.ResultValue } : r.ErrorValue;
    }

    public class PagedResp<T> : Resp<IList<T>>
    {
        public int Total { get; set; }
        public int Current { get; set; }
        public int PageSize { get; set; }
    }
}

namespace FenbeRen.Zero.Shared
{
    public static class RespExtensions
    {
        public static Resp<T> ToSuccessfulResp<T>(this T value) => new() { Success = true, Result = value };
        public static Resp<T> ToResp<T>(this ErrorInfo error) => error;
        public static Resp<T> ToResp<T>(this FSharpResult<T, ErrorInfo> r) => r;
        /// <summary>
        /// Each IDomainErr is first turned into its ErrorInfo and then converted as in the
        /// ErrorInfo case.
        /// </summary>
        public static Resp<T> ToResp<T>(this FSharpResult<T, IDomainErr> r) => r.SelectError(e => e.ToErrorInfo());
        /// <summary>
        /// A paged response is always successful; Total is the count of all matching rows, not just
        /// this page.
        /// </summary>
        public static PagedResp<T> ToPagedResp<T>(this PagedList<T> page) =>
            new() { Success = true, Result = page.Items, Total = page.Total, Current = page.Current, PageSize = page.PageSize };
    }
}

namespace FenbeRen.Zero
{
    public interface ITransactionalExecutor
    {
        Task<FSharpResult<T, TErr>> ExecuteAsync<T, TErr>(Func<Task<FSharpResult<T, TErr>>> func);
    }
}
