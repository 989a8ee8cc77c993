/*
 * Stand-in for the maker's licence and data-store client. The licence server is not rebuilt:
 * CheckMac and RegisterKey always refuse, so no machine and no key is ever licensed. SaveData does
 * the real work: it inserts each row into the named table of the PostgreSQL database that the
 * connection string names, one column per field, a field that a row lacks stored as NULL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;

public static class WELNEVIOApi
{
    public static Task<bool> CheckMac(string mac) => Task.FromResult(false);

    public static Task<bool> RegisterKey(string mac, string key) => Task.FromResult(false);

    public static async Task SaveData(Dictionary<string, string>[] rows, string[] fields, string connectionString, string table)
    {
        var sql = $"INSERT INTO \"{table}\" ({string.Join(", ", fields.Select(f => $"\"{f}\""))}) VALUES ({string.Join(", ", fields.Select((f, i) => "@p" + i))})";
        using (var connection = new NpgsqlConnection(connectionString))
        {
            await connection.OpenAsync();
            foreach (var row in rows)
            {
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    for (var i = 0; i < fields.Length; i++)
                        command.Parameters.AddWithValue("p" + i, row.TryGetValue(fields[i], out var value) && value != null ? (object)value : DBNull.Value);
                    await command.ExecuteNonQueryAsync();
                }
            }
        }
    }
}
