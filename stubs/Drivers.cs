// Stand-ins for the DM (Dm), Kingbase (Kdbndp) and Oscar (System.Data.OscarClient) drivers, which no registry
// serves here. Their servers can't be reached from this machine, so a connection never opens.
using System.Data.Common;

namespace Stubs
{
    /// <summary>A connection to a database server that can't be reached from here: opening always fails.</summary>
    public abstract class UnreachableConnection : IDisposable
    {
        protected UnreachableConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        public Task OpenAsync() => Task.FromException(new InvalidOperationException($"{GetType().Name}: no such server can be reached from here."));

        public Task CloseAsync() => Task.CompletedTask;

        public void Dispose()
        {
        }
    }
}

namespace Dm
{
    public class DmConnectionStringBuilder : DbConnectionStringBuilder
    {
        public DmConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;
    }

    public class DmConnection(string connectionString) : Stubs.UnreachableConnection(connectionString);
}

namespace Kdbndp
{
    public class KdbndpConnectionStringBuilder : DbConnectionStringBuilder
    {
        public KdbndpConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;
    }

    public class KdbndpConnection(string connectionString) : Stubs.UnreachableConnection(connectionString);
}

namespace System.Data.OscarClient
{
    public class OscarConnectionStringBuilder : DbConnectionStringBuilder
    {
        public OscarConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;
    }

    public class OscarConnection(string connectionString) : Stubs.UnreachableConnection(connectionString);
}
