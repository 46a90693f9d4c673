using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace OBDAVIO.SQL
{
    static class obdavioSQLProcedure
    {
        /// <summary>
        /// Splits a script into its batches at lines that hold only the batch separator GO (any
        /// case, spaces around it). The batches keep their order; empty ones are dropped.
        /// </summary>
        internal static string[] SplitByGO(string Script)
        {
            List<string> tBatches = new List<string>();
            StringBuilder tBatch = new StringBuilder();
            foreach (string tLine in Regex.Split(Script ?? "", "\r\n|\n|\r"))
            {
                if (string.Equals(tLine.Trim(), "GO", StringComparison.OrdinalIgnoreCase))
                {
                    AddBatch(tBatches, tBatch);
                }
                else
                {
                    tBatch.AppendLine(tLine);
                }
            }
            AddBatch(tBatches, tBatch);
            return tBatches.ToArray();
        }

        private static void AddBatch(List<string> Batches, StringBuilder Batch)
        {
            if (Batch.ToString().Trim().Length > 0) Batches.Add(Batch.ToString());
            Batch.Length = 0;
        }
    }
}
