/*
 * Maps a string-keyed dictionary property to a jsonb column, serializing it with System.Text.Json
 * on write and deserializing it on read.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;

/// <summary>Stores a dictionary property as a JSON object in a <c>jsonb</c> column.</summary>
public static class JsonColumnConversion
{
    public static PropertyBuilder<IDictionary<string, TValue>> HasJsonDictionaryConversion<TValue>(
        this PropertyBuilder<IDictionary<string, TValue>> builder)
    {
        // Compares, hashes and snapshots by the serialized JSON, so EF notices changes made inside
        // the dictionary; the snapshot is a deep copy made by a serialize and deserialize round
        // trip.
        var comparer = new ValueComparer<IDictionary<string, TValue>>(
            (left, right) => Serialize(left) == Serialize(right),
            value => Serialize(value).GetHashCode(),
            value => Deserialize<TValue>(Serialize(value)));

        builder.HasConversion(value => Serialize(value), json => Deserialize<TValue>(json), comparer)
            .HasColumnType("jsonb");
        return builder;
    }

    private static string Serialize<TValue>(IDictionary<string, TValue>? value)
    {
        // A null dictionary is stored as {} rather than as SQL null.
        return JsonSerializer.Serialize(value ?? new Dictionary<string, TValue>());
    }

    private static IDictionary<string, TValue> Deserialize<TValue>(string json)
    {
        // A JSON null reads back as an empty dictionary, never as null.
        return JsonSerializer.Deserialize<Dictionary<string, TValue>>(json) ?? new Dictionary<string, TValue>();
    }
}
