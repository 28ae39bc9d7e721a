/*
 * Loads a level table from a tab-separated file in the "DATABASE" container into a static
 * dictionary keyed by level id, and answers lookups from it. Initialize must finish before
 * GetLevelData can find entries. If the container or file is missing, a message box reports it. A
 * parse error is logged and ends the load, and rows parsed before it stay in the table.
 */
using Dallevo.Core.Container;
using EvmeZa.Utilities;

namespace EvmeZa.Framework.Data
{
    public sealed class LevelData
    {
        /// <summary>
        /// A shared, mutable table filled by Initialize; a later row with the same level id
        /// replaces an earlier one.
        /// </summary>
        public static Dictionary<byte, LevelData> Levels = new Dictionary<byte, LevelData>();

        public byte LevelId {  get; set; }
        public long Exp_C {  get; set; }
        public int Exp_M { get; set; }
        public int Cost_M {  get; set; }
        public int Cost_ST {  get; set; }
        public int GUST_Mob_Exp  {  get; set; }
        public int JobExp_Trader  {  get; set; }
        public int JobExp_Robber  {  get; set; }
        public int JobExp_Hunter  {  get; set; }

        /*
        *	static async Task Initialize()
        *	
        *	load static Dictionary containing all levels
        */
        public static async Task Initialize()
        {
            try
            {
                //get database container
                var db = await ContainerManager.GetContainer("DATABASE");
                if (db == null)
                {
                    await Log.WriteToMessageBox("Slave Container not found!", "DATABASE ERROR");
                    return;
                }
                //read csv file
                byte[] buffer = db.ReadFile("levelsclient.csv");
                if (buffer == null)
                {
                    await Log.WriteToMessageBox("Failed to read Level File From Container!", "DATABASE ERROR");
                    return;
                }
                // Encoding.Unicode decodes UTF-16 little-endian, and a leading byte-order mark
                // survives decoding, so it is removed here.
                string text = System.Text.Encoding.Unicode.GetString(buffer);
                if (text.StartsWith("\uFEFF"))
                {
                    text = text.Substring(1);
                }
                //load csv
                string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int j = 0; j < lines.Length; j++)
                {
                    var data = lines[j].Split('\t');
                    if (data.Length == 0)
                    {
                        continue;
                    }
                    // The first remaining line is the header row.
                    if (j == 0)
                    {
                        continue;
                    }
                    LevelData lv = new LevelData();
                    // Columns are read by position: 0 level id, 1 Exp_C, 2 Exp_M, 3 Cost_M, 4
                    // Cost_ST, 5 GUST_Mob_Exp, 6 trader, 7 robber, 8 hunter. A row with fewer than
                    // nine fields, or an id above 255, throws and stops the load.
                    lv.Cost_ST = int.Parse(data[4].Trim());
                    lv.LevelId = byte.Parse(data[0].Trim());
                    lv.GUST_Mob_Exp = int.Parse(data[5].Trim());
                    lv.JobExp_Trader = int.Parse(data[6].Trim());
                    lv.Cost_M = int.Parse(data[3].Trim());
                    lv.JobExp_Hunter = int.Parse(data[8].Trim());
                    lv.Exp_M = int.Parse(data[2].Trim());
                    lv.Exp_C = long.Parse(data[1].Trim());
                    lv.JobExp_Robber = int.Parse(data[7].Trim());
                    Levels[lv.LevelId] = lv;
                }
            }
            catch (Exception ex)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Container, "LevelData.Initialize", ex.Message);
            }
        }

        public static LevelData GetLevelData(byte levelId)
        {
            // Unknown ids return null, which the level converter shows as a bare level number.
            if (Levels.ContainsKey(levelId))
            {
                return Levels[levelId];
            }
            return null;
        }
    }
}
