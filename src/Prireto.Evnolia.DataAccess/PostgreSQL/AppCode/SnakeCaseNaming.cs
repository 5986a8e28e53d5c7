/*
 * Converts PascalCase property names to snake_case and applies them as the column name of every
 * property in a model.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;

/// <summary>Plain snake_case names for the columns of a model (<c>R5IpAddress</c> becomes <c>r5_ip_address</c>).</summary>
public static class SnakeCaseNaming
{
    public static string ToSnakeCase(string name)
    {
        var builder = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var current = name[i];
            if (char.IsUpper(current))
            {
                var previous = i > 0 ? name[i - 1] : '\0';
                var next = i + 1 < name.Length ? name[i + 1] : '\0';
                // An upper-case letter starts a word after a lower-case letter or digit, or when
                // it ends an acronym: in VCGStatus the S follows upper G and comes before lower t,
                // giving vcg_status; in Vcg1Online the O follows a digit, giving vcg1_online.
                var startsWord = i > 0 && (char.IsLower(previous) || char.IsDigit(previous) ||
                                           (char.IsUpper(previous) && char.IsLower(next)));
                if (startsWord)
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(current));
            }
            else
            {
                builder.Append(current);
            }
        }

        return builder.ToString();
    }

    /// <summary>Names every column of the model after its property, in snake_case.</summary>
    public static void ApplyColumnNames(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                // Replaces any column name set earlier, and covers only the properties already in
                // the model when it runs.
                property.SetColumnName(ToSnakeCase(property.Name));
            }
        }
    }
}
