namespace Prireto.Evnolia.Domain.Asset;

/// <summary>The system configurations as a table: product type columns and one row per configuration.</summary>
public class SystemConfigurationTable
{
    public IList<SystemConfigurationColumn> Columns { get; set; } = [];
    public IList<SystemConfigurationRow> Data { get; set; } = [];
}

public class SystemConfigurationColumn
{
    public IList<SystemConfigurationSubColumn> SubColumns { get; set; } = [];
}

/// <summary>A product type column.</summary>
public class SystemConfigurationSubColumn
{
    public int Id { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}

/// <summary>A configuration: its quantities by product type id.</summary>
public class SystemConfigurationRow
{
    public int Id { get; set; }
    public IDictionary<int, int> Products { get; set; } = new Dictionary<int, int>();
}
