using System;
using System.Linq;
using ValdeRo.Admin;
using ValdeRo.Model.NH;
using Xunit;

namespace ValdeRoModelNH.DbTests
{
    [Collection("db")]
    public class SchemaTests
    {
        private readonly DatabaseFixture _Db;

        public SchemaTests(DatabaseFixture db)
        {
            _Db = db;
        }

        [Fact]
        public async System.Threading.Tasks.Task FreshDatabaseIsAtTheLatestVersionAndHasItsAdmin()
        {
            Assert.Empty(_Db.StatementErrors);
            Assert.Equal(_Db.Manager.StatementCountTotal, _Db.Manager.StatementsCompletedCount);
            Assert.NotNull(_Db.Manager.LatestVersion);
            Assert.Equal(_Db.Manager.LatestVersion, await _Db.Manager.GetCurrentVersion());
            // Nothing is left to upgrade on a database made by the create script.
            Assert.Empty(await _Db.Manager.UpdateSchema());

            // Setup reads the first admin of the install and gives it an e-mail and password.
            var (adminId, _) = await _Db.Manager.GetAdminUser();
            Assert.Equal(DbManager.INITIAL_ADMIN_USER_ID, adminId);
            Assert.False((await _Db.Manager.SetAdminPassword("admin@example.com", "Secret-Pass-123", adminId)).Error);
            Assert.Equal("admin@example.com", (await _Db.Manager.GetAdminUser()).Email);
            using var session = _Db.Sessions.CreateSession();
            var organization = SubInstance.GetSubInstanceByGuid(SubInstance.DEFAULT_SUBINSTANCE_ID, session);
            Assert.Equal(adminId, organization.GetSuperAdminUsers(session).Single().Id);
        }

        [Fact]
        public void EveryMappedEntityLoadsFromItsTable()
        {
            using var session = _Db.Sessions.CreateSession();
            var entities = session.SessionFactory.GetAllClassMetadata().Keys.ToList();
            Assert.True(entities.Count > 60);
            foreach (var entity in entities)
            {
                // Selects every mapped column, so a column or table the script lacks fails here.
                session.CreateCriteria(entity).SetMaxResults(1).List();
            }
        }
    }
}
