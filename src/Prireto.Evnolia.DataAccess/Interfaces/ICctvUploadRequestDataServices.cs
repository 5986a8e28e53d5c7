namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The stored CCTV upload requests.</summary>
public interface ICctvUploadRequestDataServices
{
}
