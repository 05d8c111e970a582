// Stand-in for the host's SQL Anywhere provider, Sap.Data.SQLAnywhere, which no registry serves: only
// the classes and members that QBDatabaseAccess calls, each handing on to MySqlConnector (MariaDB).
using System;
using System.Data;
using MySqlConnector;

namespace Sap.Data.SQLAnywhere
{
    public enum SADbType
    {
        NVarChar
    }

    public sealed class SAConnection : IDisposable
    {
        internal readonly MySqlConnection Connection;

        public SAConnection(string connectionString)
        {
            Connection = new MySqlConnection(connectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        public SACommand CreateCommand()
        {
            return new SACommand(Connection.CreateCommand());
        }
    }

    public sealed class SACommand : IDisposable
    {
        internal readonly MySqlCommand Command;

        internal SACommand(MySqlCommand command)
        {
            Command = command;
            Parameters = new SAParameterCollection(command.Parameters);
        }

        public SACommand(string commandText, SAConnection connection)
            : this(new MySqlCommand(commandText, connection.Connection))
        {
        }

        public string CommandText
        {
            set { Command.CommandText = value; }
        }

        public SAParameterCollection Parameters { get; private set; }

        public SADataReader ExecuteReader()
        {
            return new SADataReader(Command.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            return Command.ExecuteNonQuery();
        }

        public void Cancel()
        {
            Command.Cancel();
        }

        public void Dispose()
        {
            Command.Dispose();
        }
    }

    public sealed class SAParameter
    {
        internal readonly MySqlParameter Parameter = new MySqlParameter();

        /// <summary>
        /// Every value set here gives the parameter DbType.String in this stub, unlike SQL
        /// Anywhere's SAParameter, which takes on the SADbType it is given.
        /// </summary>
        public SADbType SADbType
        {
            // NVarChar is the only type the library asks for.
            set { Parameter.DbType = DbType.String; }
        }

        public object Value
        {
            set { Parameter.Value = value; }
        }
    }

    public sealed class SAParameterCollection
    {
        private readonly MySqlParameterCollection parameters;

        internal SAParameterCollection(MySqlParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public void Add(SAParameter parameter)
        {
            parameters.Add(parameter.Parameter);
        }
    }

    public sealed class SADataReader : IDisposable
    {
        private readonly MySqlDataReader reader;

        internal SADataReader(MySqlDataReader reader)
        {
            this.reader = reader;
        }

        public int FieldCount
        {
            get { return reader.FieldCount; }
        }

        public object this[int ordinal]
        {
            get { return reader[ordinal]; }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    public sealed class SADataAdapter : IDisposable
    {
        internal readonly MySqlDataAdapter Adapter = new MySqlDataAdapter();

        public SACommand SelectCommand
        {
            set { Adapter.SelectCommand = value.Command; }
        }

        public SACommand InsertCommand
        {
            set { Adapter.InsertCommand = value.Command; }
        }

        public SACommand UpdateCommand
        {
            set { Adapter.UpdateCommand = value.Command; }
        }

        public int UpdateBatchSize
        {
            set { Adapter.UpdateBatchSize = value; }
        }

        public int Fill(DataSet dataSet)
        {
            return Adapter.Fill(dataSet);
        }

        public int Update(DataSet dataSet)
        {
            return Adapter.Update(dataSet);
        }

        public void Dispose()
        {
            Adapter.Dispose();
        }
    }

    public sealed class SACommandBuilder : IDisposable
    {
        private readonly MySqlCommandBuilder builder;

        public SACommandBuilder(SADataAdapter adapter)
        {
            builder = new MySqlCommandBuilder(adapter.Adapter);
        }

        public SACommand GetInsertCommand()
        {
            return new SACommand(builder.GetInsertCommand());
        }

        public SACommand GetUpdateCommand()
        {
            return new SACommand(builder.GetUpdateCommand());
        }

        public void Dispose()
        {
            builder.Dispose();
        }
    }
}
