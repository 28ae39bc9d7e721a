using Dallevo.Core.Data.Batches;
using Microsoft.Data.SqlClient;

namespace Dallevo.Core.Data.Batches.GameBatches;

public struct AchievementProgressUpdate : IDatabaseUpdate
{
    public int QuestID { get; set; }
    public int Data { get; set; }
    public bool IsDone { get; set; }
    public DateTime UpdateTime { get; set; }
    public bool IsInsert { get; set; }
    public int CharID { get; set; }

    /// <summary>
    /// Updates merge per character and quest, so each character's progress on a quest is one row.
    /// </summary>
    public object GetMergeKey() => (CharID, QuestID);
    public string TableName => "_CharAchievementQuests";

    public SqlParameter[] GetSqlParameters(int paramIndex) => new[]
    {
        new SqlParameter($"@CharID{paramIndex}", CharID),
        new SqlParameter($"@QuestID{paramIndex}", QuestID),
        new SqlParameter($"@Data{paramIndex}", Data),
        new SqlParameter($"@IsDone{paramIndex}", IsDone ? 1 : 0)
    };

    /// <summary>
    /// The parameter index must be the same one passed to GetSqlParameters for this row, or names
    /// won't match.
    /// </summary>
    public string GetSqlQuery(int paramIndex) => 
        $"UPDATE {TableName} SET Data = @Data{paramIndex}, IsDone = @IsDone{paramIndex} WHERE CharID = @CharID{paramIndex} AND QuestID = @QuestID{paramIndex}";

    public string GetInsertValuesClause(int paramIndex) => 
        $"(@CharID{paramIndex}, @QuestID{paramIndex}, @Data{paramIndex}, @IsDone{paramIndex})";

    public string GetInsertColumnNames() => 
        "(CharID, QuestID, Data, IsDone)";

    public IDatabaseUpdate MergeWith(IDatabaseUpdate existingUpdate)
    {
        if (existingUpdate is not AchievementProgressUpdate existing)
            return this;

        // If existing update is an insert and this is an update, keep it as insert with latest value
        if (existing.IsInsert && !IsInsert)
        {
            return new AchievementProgressUpdate
            {
                QuestID = QuestID,
                Data = Data,
                IsDone = IsDone,
                UpdateTime = AppTimeZoneHelper.Now,
                IsInsert = true,
                CharID = CharID
            };
        }

        // Otherwise, just use the newer update
        return this;
    }
}
