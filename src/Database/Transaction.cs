using System.Data.SqlClient;

namespace Dorvara.Utilities.Database
{
    /// <summary>
    /// An opened connection and the transaction begun on it; the caller commits or rolls back
    /// through SqlTransaction and closes SqlConnection.
    /// </summary>
    public class Transaction
    {
        public Transaction( SqlConnection connection )
        {
            connection.Open();
            SqlConnection = connection;
            SqlTransaction = connection.BeginTransaction();
        }

        public SqlConnection SqlConnection { get; private set; }
        public SqlTransaction SqlTransaction { get; private set; }
    }
}
