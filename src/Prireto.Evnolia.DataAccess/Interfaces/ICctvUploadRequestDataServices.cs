using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Cctv;

namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The stored CCTV upload requests.</summary>
public interface ICctvUploadRequestDataServices
{
    /// <summary>The stored request with the id; a null value when there is none.</summary>
    Task<Response<CctvUploadRequest?>> GetByRequestIdAsync(string requestId);
}
