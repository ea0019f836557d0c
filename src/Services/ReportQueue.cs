/*
 * Persists impression and question-answer reports in the storage queue and later sends them
 * through the API client in stored order. Each queueing call reads the whole queue, appends one
 * entry whose id is the current Unix time in milliseconds, and writes it back. Flushing stops at
 * the first failed send and keeps that entry and all later ones for the next attempt.
 */
using System.Text.Json.Nodes;

namespace LorraVex.Player.Core.Services;

public sealed class ReportQueue(PlayerStorage storage, ApiClient api, string code)
{
    public string Code { get; set; } = code;

    public void QueueImpressions(IEnumerable<JsonObject> items)
    {
        var impressions = new JsonArray();
        foreach (var item in items)
        {
            impressions.Add(new JsonObject
            {
                ["screen"] = JsonHelpers.GetString(item, "screen_id"),
                ["item"] = JsonHelpers.GetString(item, "id"),
                ["itemType"] = JsonHelpers.GetString(item, "type"),
                ["playlist"] = JsonHelpers.GetString(item, "playlist_id"),
            });
        }

        // An empty item list queues nothing rather than an entry with no impressions.
        if (impressions.Count == 0) return;

        var queue = storage.ReadReportQueue();
        queue.Add(new JsonObject
        {
            ["id"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            ["type"] = "bulkUpdateStats",
            ["payload"] = new JsonObject { ["impressions"] = impressions },
        });
        storage.WriteReportQueue(queue);
    }

    public void QueueQuestionAnswer(string question, string answer)
    {
        var queue = storage.ReadReportQueue();
        queue.Add(new JsonObject
        {
            ["id"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            ["type"] = "questionAnswer",
            ["payload"] = new JsonObject { ["code"] = Code, ["question"] = question, ["answer"] = answer },
        });
        storage.WriteReportQueue(queue);
    }

    public async Task<int> FlushAsync(CancellationToken cancellationToken)
    {
        var queue = storage.ReadReportQueue();
        var remaining = new JsonArray();
        var flushed = 0;
        for (var index = 0; index < queue.Count; index++)
        {
            // Entries that are not JSON objects count as flushed and are dropped, as are object
            // entries of any other type, which fall through both branches.
            if (queue[index] is not JsonObject item) { flushed++; continue; }
            try
            {
                if (JsonHelpers.GetString(item, "type") == "bulkUpdateStats")
                {
                    var impressions = ((item["payload"] as JsonObject)?["impressions"] as JsonArray) ?? new JsonArray();
                    // The impressions array still belongs to the stored entry, and a JsonNode can
                    // have only one parent, so a copy is sent.
                    await api.BulkUpdateStatsAsync((JsonArray)impressions.DeepClone(), cancellationToken).ConfigureAwait(false);
                }
                else if (JsonHelpers.GetString(item, "type") == "questionAnswer")
                {
                    var payload = item["payload"] as JsonObject ?? new JsonObject();
                    await api.QuestionAnswerAsync(
                        JsonHelpers.GetString(payload, "code", Code),
                        JsonHelpers.GetString(payload, "question"),
                        JsonHelpers.GetString(payload, "answer"),
                        cancellationToken).ConfigureAwait(false);
                }
                flushed++;
            }
            catch
            {
                // On any exception, including cancellation, the failed entry and all later ones
                // are kept in order; e.g. with three entries where the second fails, one is
                // flushed and two remain.
                remaining.Add(item.DeepClone());
                for (var next = index + 1; next < queue.Count; next++) remaining.Add(queue[next]?.DeepClone());
                break;
            }
        }

        // Rereading the file keeps entries appended during the awaits: anything past the original
        // count follows the kept entries.
        var current = storage.ReadReportQueue();
        for (var added = queue.Count; added < current.Count; added++) remaining.Add(current[added]?.DeepClone());
        storage.WriteReportQueue(remaining);
        return flushed;
    }
}
