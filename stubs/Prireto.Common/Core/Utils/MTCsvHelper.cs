// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): CSV reading through CsvHelper.
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace Prireto.Common.Core.Utils;

public static class MTCsvHelper
{
    /// <summary>Reads every record of a CSV file with a header row, mapping the columns with <typeparamref name="TMap"/>.</summary>
    public static IList<T> ReadWithMap<T, TMap>(string filePath) where TMap : ClassMap<T>
    {
        using var reader = new StreamReader(filePath);
        using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            MissingFieldFound = null,
            HeaderValidated = null,
            PrepareHeaderForMatch = args => args.Header.Trim()
        });
        csv.Context.RegisterClassMap<TMap>();
        return csv.GetRecords<T>().ToList();
    }
}
