// Stand-in for the server core: the data layer. The server's data is kept in memory for as long as the server runs.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.ServerCore.EventHandlers;

namespace Continua.Shared.Data
{
	public interface IDatabaseMigrator
	{
		/// <summary>
		/// Migrates the configured database, or writes the migration script to WriteTo when that is set.
		/// </summary>
		bool Begin();

		string WriteTo { get; set; }
	}

	public interface IDatabaseFactoryInit
	{
		void Initialise();
	}

	public interface IDatabaseFactory
	{
		DataStore Store { get; }
	}

	public static class SqlCollation
	{
		public const string SQL_Latin1_General_CP1_CI_AS = "SQL_Latin1_General_CP1_CI_AS";
	}

	/// <summary>
	/// The tables of the server's data, each a set of records keyed by id.
	/// </summary>
	public class DataStore
	{
		private readonly Dictionary<Type, object> _tables = new Dictionary<Type, object>();

		/// <summary>
		/// The builds module's projects, configurations, repositories and builds, as its build event handlers see them.
		/// </summary>
		public BuildServerData Builds { get; } = new BuildServerData();

		public Table<T> Table<T>() where T : class
		{
			lock (_tables)
			{
				if (!_tables.TryGetValue(typeof(T), out var table))
				{
					_tables[typeof(T)] = table = new Table<T>();
				}
				return (Table<T>)table;
			}
		}
	}

	/// <summary>
	/// Records of one kind keyed by id; readers get the records as they are at the time of the call.
	/// </summary>
	public class Table<T> where T : class
	{
		private readonly Dictionary<Guid, T> _rows = new Dictionary<Guid, T>();

		public T Get(Guid id)
		{
			lock (_rows)
			{
				return _rows.TryGetValue(id, out var row) ? row : null;
			}
		}

		public List<T> All()
		{
			lock (_rows)
			{
				return _rows.Values.ToList();
			}
		}

		public T Find(Func<T, bool> predicate)
		{
			lock (_rows)
			{
				return _rows.Values.FirstOrDefault(predicate);
			}
		}

		public List<T> Where(Func<T, bool> predicate)
		{
			lock (_rows)
			{
				return _rows.Values.Where(predicate).ToList();
			}
		}

		public void Save(Guid id, T row)
		{
			lock (_rows)
			{
				_rows[id] = row;
			}
		}

		public T Remove(Guid id)
		{
			lock (_rows)
			{
				if (!_rows.TryGetValue(id, out var row))
				{
					return null;
				}
				_rows.Remove(id);
				return row;
			}
		}
	}
}

namespace Continua.Shared.Data.Hibernate
{
	/// <summary>
	/// Opens the server's data store when the application starts.
	/// </summary>
	public class NHibernateDatabaseFactory : IDatabaseFactoryInit, IDatabaseFactory
	{
		private DataStore _store;

		public DataStore Store
		{
			get
			{
				if (_store == null)
				{
					throw new InvalidOperationException("The database factory has not been initialised.");
				}
				return _store;
			}
		}

		public void Initialise()
		{
			if (_store == null)
			{
				_store = new DataStore();
			}
		}
	}
}
