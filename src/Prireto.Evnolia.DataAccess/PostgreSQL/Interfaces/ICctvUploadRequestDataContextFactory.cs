namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the CCTV upload request schema.</summary>
public interface ICctvUploadRequestDataContextFactory
{
    /// <summary>A new context on its own connection; the caller disposes it.</summary>
    CctvUploadRequestDataContext Create();
}
