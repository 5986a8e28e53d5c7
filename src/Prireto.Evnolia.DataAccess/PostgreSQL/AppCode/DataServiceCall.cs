using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;

/// <summary>
/// Runs the body of a data service method and turns an exception (the database unreachable, a constraint broken)
/// into an Error response of that method, logged; a data service never throws to its caller.
/// </summary>
public static class DataServiceCall
{
    public static Response<T> Run<T>(ILogger logger, string method, Func<Response<T>> body)
    {
        try
        {
            return body();
        }
        catch (Exception exception)
        {
            return Fail<T>(logger, method, exception);
        }
    }

    public static async Task<Response<T>> RunAsync<T>(ILogger logger, string method, Func<Task<Response<T>>> body)
    {
        try
        {
            return await body();
        }
        catch (Exception exception)
        {
            return Fail<T>(logger, method, exception);
        }
    }

    /// <summary>The message of the exception; for a failed save, the database's own message.</summary>
    public static string GetMessage(Exception exception)
    {
        return exception is DbUpdateException { InnerException: not null } update
            ? update.InnerException.Message
            : exception.Message;
    }

    private static Response<T> Fail<T>(ILogger logger, string method, Exception exception)
    {
        var message = GetMessage(exception);
        logger.LogError(exception, "Error on {method}: [{exceptionMessage}]", method, message);
        return Response<T>.Error(message, method);
    }
}
