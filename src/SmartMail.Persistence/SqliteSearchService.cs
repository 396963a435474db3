/*
 * Keeps a separate FTS5 table filled from the message rows and queries it with raw ADO.NET
 * commands over the context's own connection. RebuildIndexAsync copies every non-deleted message
 * in a single transaction. SearchAsync turns the query words into a prefix MATCH expression, joins
 * the hits back to MailMessages and maps each row to a SearchResultItem. The index is a snapshot:
 * messages stored later are absent until the next rebuild. Messages deleted since the last build
 * are still hidden by the join's IsDeleted filter.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using SmartMail.Application.Interfaces;

namespace SmartMail.Persistence;

/// <summary>
/// Full-text search over subject, sender and text of the stored messages, in an SQLite FTS5
/// index that this service keeps beside the tables (MessageSearchIndex). The index is built
/// anew by RebuildIndexAsync; a search before any build builds it first.
/// </summary>
public sealed class SqliteSearchService(MailDbContext db) : ISearchService
{
    /// <summary>
    /// IF NOT EXISTS lets every rebuild run this statement whether or not the index already exists.
    /// MessageId is UNINDEXED, so it is stored for the join but is not searchable as text.
    /// </summary>
    private const string CreateIndex =
        "CREATE VIRTUAL TABLE IF NOT EXISTS MessageSearchIndex USING fts5(Subject, Sender, Body, MessageId UNINDEXED)";

    public async Task RebuildIndexAsync(CancellationToken ct = default)
    {
        // Rows are read without tracking, and only the columns the index needs are fetched.
        var messages = await db.MailMessages.AsNoTracking().Where(m => !m.IsDeleted)
            .Select(m => new { m.Id, m.Subject, m.SenderAddress, m.SenderDisplayName, m.BodyText })
            .ToListAsync(ct);

        var connection = await OpenAsync(ct);
        // Creating, clearing and refilling all run in one transaction. If any step throws,
        // disposal without a commit rolls back and the previous index content stays.
        await using var transaction = await connection.BeginTransactionAsync(ct);
        await ExecuteAsync(transaction, CreateIndex, ct);
        // Every rebuild starts from an empty table, so deleted messages drop out of the index.
        await ExecuteAsync(transaction, "DELETE FROM MessageSearchIndex", ct);

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO MessageSearchIndex (Subject, Sender, Body, MessageId) VALUES ($subject, $sender, $body, $id)";
        foreach (var m in messages)
        {
            // One command is reused for all rows, with its parameters cleared and re-added for
            // each message.
            insert.Parameters.Clear();
            AddParameter(insert, "$subject", m.Subject ?? string.Empty);
            // The Sender column holds the display name and the address separated by a space, so a
            // match on either one finds the message.
            AddParameter(insert, "$sender", $"{m.SenderDisplayName} {m.SenderAddress}");
            AddParameter(insert, "$body", m.BodyText ?? string.Empty);
            AddParameter(insert, "$id", m.Id);
            await insert.ExecuteNonQueryAsync(ct);
        }
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Every word of the query must occur, as a word or the start of one, in subject, sender or
    /// text; the best matches come first.
    /// </summary>
    public async Task<IReadOnlyList<SearchResultItem>> SearchAsync(MessageSearchQuery query, CancellationToken ct = default)
    {
        // Splits on spaces only; for example, "  a  b " yields two words. A query of only blanks
        // returns an empty result without touching the database.
        var words = query.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return [];

        var connection = await OpenAsync(ct);
        await using (var exists = connection.CreateCommand())
        {
            exists.CommandText = "SELECT count(*) FROM sqlite_master WHERE name = 'MessageSearchIndex'";
            // sqlite_master lists the virtual table once it has been created. This check therefore
            // triggers a build only on first use, not when the index is merely out of date.
            if (Convert.ToInt32(await exists.ExecuteScalarAsync(ct)) == 0)
                await RebuildIndexAsync(ct);
        }

        // As an example, the words ab and c"d become the match expression "ab"* "c""d"*. Each word
        // is a quoted prefix term, and FTS5 requires all of them to match.
        await using var command = connection.CreateCommand();
        // snippet takes text from column 2 (Body), uses empty highlight markers and an ellipsis,
        // and returns at most 12 tokens. rank is FTS5's relevance score, where lower is better, so
        // ascending order puts the best matches first.
        command.CommandText = """
            SELECT m.Id, m.AccountId, m.FolderId, m.Subject, m.SenderAddress, m.SenderDisplayName, m.DateSent,
                   snippet(MessageSearchIndex, 2, '', '', '…', 12)
            FROM MessageSearchIndex JOIN MailMessages m ON m.Id = MessageSearchIndex.MessageId
            WHERE MessageSearchIndex MATCH $match AND m.IsDeleted = 0 AND ($account IS NULL OR m.AccountId = $account)
            ORDER BY rank LIMIT $limit
            """;
        // Each word is quoted, so the query's own characters never act as FTS syntax.
        AddParameter(command, "$match", string.Join(' ', words.Select(w => $"\"{w.Replace("\"", "\"\"")}\"*")));
        // A null AccountId becomes DBNull, which makes "$account IS NULL" true, so results come
        // from every account.
        AddParameter(command, "$account", query.AccountId);
        AddParameter(command, "$limit", query.Limit);

        var results = new List<SearchResultItem>();
        // Columns 3 to 7 may be NULL and map to null. Id, AccountId and FolderId are read as
        // non-null ints.
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            results.Add(new SearchResultItem(
                reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                reader.IsDBNull(7) ? null : reader.GetString(7)));
        return results;
    }

    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        // Uses the context's own connection, so the raw commands run against the same database as
        // the EF queries. The connection is opened here if it is closed and is left open
        // afterwards.
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(ct);
        return connection;
    }

    private static async Task ExecuteAsync(DbTransaction transaction, string sql, CancellationToken ct)
    {
        // Each statement runs inside the caller's transaction, so it commits or rolls back with
        // the rebuild.
        await using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct);
    }

    private static void AddParameter(DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        // A null value becomes DBNull.Value, which is how ADO.NET passes SQL NULL.
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }
}
