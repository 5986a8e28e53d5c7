/*
 * Contract for one async, argument-free UICC collection run.
 */
namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IUiccCollectorServices
{
    Task CollectAsync();
}
