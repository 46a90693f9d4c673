/*
 * Checks that obdavioSQLProcedure.SplitByGO splits a script only at lines holding nothing but GO,
 * in any case, keeping batch order and dropping empty batches.
 */
using OBDAVIO.SQL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBDAVIO.MyridasInstaller.Tests
{
    public class SplitByGOTests
    {
        [Fact]
        public void SplitsAtSeparatorLinesOnlyKeepingOrderAndDroppingEmptyBatches()
        {
            // GOOD, the commented GO and the quoted 'GO' sit inside other text, so only the bare,
            // padded or mixed-case GO lines split.
            string script = "GO\r\ncreate table a (GOOD int)\r\n  go  \r\n\r\nGO\n-- GO inside a comment line\nselect 'GO'\nGo\ninsert into a select 1";
            string[] batches = obdavioSQLProcedure.SplitByGO(script);

            Assert.Equal(3, batches.Length);
            Assert.Equal("create table a (GOOD int)", batches[0].Trim());
            Assert.Equal("-- GO inside a comment line\nselect 'GO'", batches[1].Trim().Replace("\r\n", "\n"));
            Assert.Equal("insert into a select 1", batches[2].Trim());
            // Whitespace plus a lone separator yields no batches at all.
            Assert.Empty(obdavioSQLProcedure.SplitByGO(" \r\nGO\r\n"));
        }
    }
}
