/*
 * Contract for one async step that generates and pushes dummy AVMS data.
 */
namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IAvmsDummyDataService
{
    Task GenerateAndPushDummyDataAsync();
}
