/*
 * Contract for an operator's equipment status report, returned as an ADO.NET DataSet.
 */
using System.Data;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IEquipmentStatusServices
{
    Task<DataSet> LoadReportByOperatorAsync(string operatorKey);
}
