/*
 * Checks the connection class against a separate server process that the shared fixture starts
 * once for all three tests. The script creates two databases: Archive1 with a version table and
 * one row, and Archive2 with no tables. The tests cover a successful connection, a rejected login
 * and a failed version read. Each test builds its own connection from that fixture.
 */
using System.Data.SqlClient;
using Xunit;

namespace Security.Tests
{
    public class ConnectionFixture : SqlServerFixture
    {
        /// <summary>
        /// Archive2 is left without the version table, so reading its version has to fail.
        /// </summary>
        public ConnectionFixture()
            : base(@"CREATE DATABASE [Archive1];
USE [Archive1];
CREATE TABLE landetro_bradatro_dle_db_version (id nvarchar(64), version int, guid nvarchar(64));
INSERT INTO landetro_bradatro_dle_db_version VALUES ('MsSql', 12, 'a1b2');
CREATE DATABASE [Archive2];")
        {
        }
    }

    public class ConnectionTests : IClassFixture<ConnectionFixture>
    {
        private readonly ConnectionFixture sql;

        public ConnectionTests(ConnectionFixture sql)
        {
            this.sql = sql;
        }

        [Fact]
        public void ConnectsListsUserDatabasesAndReadsTheVersion()
        {
            var connection = sql.Connect();

            Assert.True(connection.TestConnection());
            Assert.True(connection.ConnectionSucceded);
            // Only the two databases from the script are expected, in this order.
            Assert.Equal(new[] { "Archive1", "Archive2" }, connection.GetDatabases());

            var version = connection.GetDbVersion("Archive1");
            Assert.Equal("MsSql", version.Id);
            Assert.Equal(12, version.Version);
            Assert.Equal("a1b2", version.Guid);
        }

        [Fact]
        public void AWrongPasswordThrowsAndLeavesTheConnectionUntested()
        {
            var connection = sql.Connect("wrong");

            // A rejected login comes back as the SqlException itself, not as a false return.
            // ConnectionSucceded then stays false.
            var error = Assert.Throws<SqlException>(() => connection.TestConnection());
            Assert.Equal(18456, error.Number);
            Assert.False(connection.ConnectionSucceded);
        }

        [Fact]
        public void ADatabaseWithoutVersionTableFailsToGiveItsVersion()
        {
            var error = Assert.Throws<SqlException>(() => sql.Connect().GetDbVersion("Archive2"));
            Assert.Equal(208, error.Number);
        }
    }
}
