using System;
using System.Collections;

using System.Data;
using System.Data.SqlClient;

namespace UpdateConfig
{
	class DB
	// this DB class talks to the Minonex_WVH_Configuration
	// database to extract and modify our information
	{
		private string m_connectionstring;
		private string SQLServer;

		public DB()
			{

				SQLServer = "localhost";
				
				// we connect to Minonex_WVH_Configuration
				m_connectionstring =  "Data Source=" + SQLServer + ";Initial Catalog=Minonex_WVH_Configuration;Trusted_Connection=Yes";
			}

		/// <summary>
		/// Returns primary key as text mapped to field text, for every row of the table.
		/// </summary>
		public Hashtable GetData (string table, string primarykey, string field)
		{
			// the table needs to have an integer primary key

			SqlConnection conn = new SqlConnection();
			conn.ConnectionString = m_connectionstring;
			
			SqlCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			// Table and column names go into the SQL text as given, so only fixed names from code
			// belong here.
			cmd.CommandText = "select " + primarykey + "," + field + " from " + table ;
		
			Hashtable result = new Hashtable();

			// open the database

			
			try
				{
					conn.Open();  
				}
			catch(Exception e)
				{
					throw new Exception ("Cannot connect to Database: " + e.Message);
				} 
			
			// retrieve data and put them into a Hashtable

			try
			{
				SqlDataReader reader=cmd.ExecuteReader();

		
				while (reader.Read())
				{
					// GetInt32 needs an int key column. A NULL in the field makes GetString throw,
					// which aborts the whole read.
					result.Add(reader.GetInt32(0).ToString(), reader.GetString(1));                    
				}
			}
			catch (Exception e)
			{
				conn.Close();
				throw new Exception ("Error while retrieving value from database: " + e.Message);
			}

			conn.Close();
			return result;

		}

		/// <summary>
		/// Runs no transaction, so a failure part way through leaves the earlier rows updated.
		/// </summary>
		public void SetData (string table, string primarykey, string field, Hashtable data)
		{
			// creates an SQL statement for each member of Hastable data
			// and doing an update to the database

			SqlConnection conn = new SqlConnection();
			conn.ConnectionString = m_connectionstring;
			
			conn.Open();  

			SqlCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;

			try
			{
				foreach (string item in data.Keys)
				{
					// The same command is reused for every row, so its parameters are cleared each
					// pass. The key goes in as text and SQL Server converts it for the comparison.
					cmd.CommandText =  "Update " + table + " set " + field + "=@value where " + primarykey + "=@key";
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@value", data[item].ToString());
					cmd.Parameters.AddWithValue("@key", item);
					cmd.ExecuteNonQuery();
				}
			}
			finally
			{
				conn.Close();
			}
		}

	}
}
