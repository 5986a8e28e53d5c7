using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The CCTV upload request schema; it reaches the schema through its data context factory.</summary>
public class CctvUploadRequestDataServices : ICctvUploadRequestDataServices
{
    private readonly ICctvUploadRequestDataContextFactory _dataContextFactory;

    public CctvUploadRequestDataServices(ICctvUploadRequestDataContextFactory dataContextFactory)
    {
        _dataContextFactory = dataContextFactory;
    }
}
