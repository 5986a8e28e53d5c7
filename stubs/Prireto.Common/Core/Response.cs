// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): the service result type.
using Prireto.Common.Core.Enums;

namespace Prireto.Common.Core;

public class Response<T>
{
    public T Value { get; set; } = default!;
    public string Message { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public ResponseLevel ResponseLevel { get; set; }
    public bool IsSuccess => ResponseLevel == ResponseLevel.Success;

    private static Response<T> Create(ResponseLevel level, T value, string? message, string? method) =>
        new() { ResponseLevel = level, Value = value, Message = message ?? string.Empty, Method = method ?? string.Empty };

    public static Response<T> Success(T value, string? message = "", string? method = "") => Create(ResponseLevel.Success, value, message, method);
    public static Response<T> Info(T value, string? message = "", string? method = "") => Create(ResponseLevel.Info, value, message, method);
    public static Response<T> Warning(T value, string? message = "", string? method = "") => Create(ResponseLevel.Warning, value, message, method);
    public static Response<T> Error(string? message, string? method = "") => Create(ResponseLevel.Error, default!, message, method);
    public static Response<T> Error(T value, string? message, string? method = "") => Create(ResponseLevel.Error, value, message, method);
}
