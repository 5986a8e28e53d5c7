// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): one item of a dropdown list.
namespace Prireto.Common.Core;

public class DropdownResponse
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
