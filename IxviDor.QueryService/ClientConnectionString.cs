/*
 * Holds SQL Server connection settings as separate editable fields and converts them to and from a
 * connection string through SqlConnectionStringBuilder. A port other than the default is kept in
 * the data source as "host,port".
 */
using System;
using System.Data.SqlClient;
using System.ComponentModel;

namespace IxviDor.QueryService
{
	public class ClientConnectionString : INotifyPropertyChanged
	{
		private string name;

		public ClientConnectionString(string name, string connectionString)
			: this()
		{
			Name = name;
			if (connectionString != null)
				ParseConnectionstring(connectionString);
		}

		public ClientConnectionString()
		{
			// 1433 is the SQL Server default port: GetConnectionString leaves it out and
			// ParseConnectionstring falls back to it.
			Port = 1433;
		}

		public string Name
		{
			get { return name; }
			set
			{
				if (name == value) return;
				name = value; 
				PropertyChanged(this, new PropertyChangedEventArgs("Name"));
			}
		}

		public string Instance { get; set; }
		public int Port { get; set; }
		public string Database { get; set; }
		public bool UseWindowsSecurity { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		public string GetConnectionString()
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
			{
				// General
				InitialCatalog = Database,
				DataSource = Instance,
				Password = Password ?? string.Empty,
				UserID = Username ?? string.Empty,
				IntegratedSecurity = UseWindowsSecurity,
			};

			builder.DataSource = Instance;
			// For example, Instance "db01" with Port 1500 gives DataSource "db01,1500", while Port
			// 1433 leaves it as "db01".
			if (Port != 1433)
				builder.DataSource += string.Format(",{0}", Port);

			return builder.ConnectionString;
		}

		public void ParseConnectionstring(string connectionString)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);

			Database = builder.InitialCatalog;

			// Splits off an optional ",port" suffix; a non-numeric suffix makes int.Parse throw
			// FormatException.
			string[] dataSource = builder.DataSource.Split(',');
			Instance = dataSource[0];
			if (dataSource.Length > 1)
				Port = int.Parse(dataSource[1]);
			else
				Port = 1433;

			Password = builder.Password;
			Username = builder.UserID;
			UseWindowsSecurity = builder.IntegratedSecurity;
		}

		/// <summary>
		/// The empty default handler lets Name raise the event without a null check when nobody has
		/// subscribed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = new PropertyChangedEventHandler((sender, e) => 
		{
        });
	}
}
