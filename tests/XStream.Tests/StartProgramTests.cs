using LordeVan.XStream;
using Xunit;

namespace XStream.Tests
{
    [Collection("Database")]
    public class StartProgramTests
    {
        private readonly DatabaseFixture db;

        public StartProgramTests(DatabaseFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void ACycleRunsEveryPartForTheInstance()
        {
            db.Execute("UPDATE tblprofile SET dispatchemail = NULL");

            Program.RunCycle();

            Assert.Equal("cycle@xstream.test", db.Query("SELECT dispatchemail FROM tblprofile").Rows[0][0]);
        }
    }
}
