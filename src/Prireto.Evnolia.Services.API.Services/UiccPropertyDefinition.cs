/*
 * Pairs machine names with display labels for the four UICC properties: ICCID, IMSI, operator id
 * and operator name.
 */
namespace Prireto.Evnolia.Services.API.Services;

public static class UiccPropertyDefinition
{
    public const string IccidName = "iccid";
    public const string IccidLabel = "ICCID";
    
    public const string ImsiName = "imsi";
    public const string ImsiLabel = "IMSI";
    
    public const string OperatorIdName = "operator_id";
    public const string OperatorIdLabel = "Operator ID";
    
    public const string OperatorNameName = "operator_name";
    public const string OperatorNameLabel = "Operator Name";
}
