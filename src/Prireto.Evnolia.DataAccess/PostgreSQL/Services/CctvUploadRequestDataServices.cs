/*
 * Looks up one CCTV upload request by its request id through a new no-tracking context per call,
 * run inside DataServiceCall with the logger and the method name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Cctv;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The CCTV upload request schema; it reaches the schema through its data context factory.</summary>
public class CctvUploadRequestDataServices : ICctvUploadRequestDataServices
{
    private readonly ICctvUploadRequestDataContextFactory _dataContextFactory;
    private readonly ILogger<CctvUploadRequestDataServices> _logger;

    public CctvUploadRequestDataServices(ICctvUploadRequestDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<CctvUploadRequestDataServices>();
    }

    public Task<Response<CctvUploadRequest?>> GetByRequestIdAsync(string requestId)
    {
        return DataServiceCall.RunAsync(_logger, nameof(GetByRequestIdAsync), async () =>
        {
            await using var context = _dataContextFactory.Create();
            // With no OrderBy, FirstOrDefaultAsync takes whichever matching row comes first if
            // several share the request id.
            var request = await context.CctvUploadRequests.AsNoTracking().FirstOrDefaultAsync(x => x.RequestId == requestId);
            // A request id with no row still gives Success with a null value, so callers tell "not
            // found" by the null and not by an Error response.
            return Response<CctvUploadRequest?>.Success(request, "", nameof(GetByRequestIdAsync));
        });
    }
}
