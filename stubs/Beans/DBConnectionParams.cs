// Stand-in for the maker's Beans library: the parameters of the PostgreSQL connection (Npgsql).
using Npgsql;

namespace Beans
{
    public class DBConnectionParams
    {
        public string HostName { get; set; }
        public int PortNumber { get; set; } = 5432;
        public string DataBaseName { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }

        /// <summary>Stringa di connessione Npgsql: Host=...;Port=...;Database=...;Username=...;Password=...</summary>
        public string ConnectionString()
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = HostName,
                Port = PortNumber,
                Database = DataBaseName,
                Username = UserName,
                Password = UserPassword
            };
            return builder.ConnectionString;
        }
    }
}
