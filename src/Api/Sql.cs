/*
 * Thin helpers over Microsoft.Data.Sqlite. Command binds each public property of a parameter
 * object as a "$"-prefixed parameter. Rows, One and Scalar build a command that way, run it, and
 * dispose the command and reader. In adds parameters to an existing command for an IN list, and
 * the reader extensions turn NULL columns into null or an empty list.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Api;

internal static class Sql
{
    /// <summary>
    /// Maps every row in reader order; an empty result gives an empty list.
    /// </summary>
    public static List<T> Rows<T>(SqliteConnection connection, string sql, object? parameters, Func<SqliteDataReader, T> map)
    {
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        var results = new List<T>();
        while (reader.Read()) results.Add(map(reader));
        return results;
    }

    /// <summary>
    /// Maps only the first row. With no rows it returns default, which is null for reference types.
    /// </summary>
    public static T? One<T>(SqliteConnection connection, string sql, object? parameters, Func<SqliteDataReader, T> map)
    {
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        return reader.Read() ? map(reader) : default;
    }

    /// <summary>
    /// A NULL result or no result at all gives 0.
    /// </summary>
    public static long Scalar(SqliteConnection connection, string sql, object? parameters = null)
    {
        using var command = Command(connection, sql, parameters);
        var value = command.ExecuteScalar();
        return value is null or DBNull ? 0 : Convert.ToInt64(value);
    }

    /// <summary>
    /// Property names become parameter names, so new { id } binds $id, and a null property value is
    /// bound as DBNull. The caller owns the returned command and must dispose it.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection connection, string sql, object? parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        if (parameters is not null)
            foreach (var property in parameters.GetType().GetProperties())
                command.Parameters.AddWithValue("$" + property.Name, property.GetValue(parameters) ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// With prefix "p" and two values it adds $p0 and $p1 and returns "($p0,$p1)". An empty list
    /// gives "(NULL)", so "x IN (NULL)" matches no row.
    /// </summary>
    public static string In(SqliteCommand command, string prefix, IReadOnlyList<string> values)
    {
        if (values.Count == 0) return "(NULL)";
        var placeholders = new string[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            placeholders[i] = $"${prefix}{i}";
            command.Parameters.AddWithValue(placeholders[i], values[i]);
        }
        return "(" + string.Join(",", placeholders) + ")";
    }

    public static string? Str(this SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    public static int? Int(this SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
    /// <summary>
    /// NULL, invalid JSON and a JSON null all give an empty list.
    /// </summary>
    public static List<string> JsonList(this SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return new();
        try { return JsonSerializer.Deserialize<List<string>>(reader.GetString(ordinal)) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
