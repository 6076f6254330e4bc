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

		public Hashtable GetData (string table, string primarykey, string field)
		{
			// the table needs to have an integer primary key

			SqlConnection m_conn = new SqlConnection();
			m_conn.ConnectionString = m_connectionstring;
			
			SqlCommand m_cmd = m_conn.CreateCommand();
			m_cmd.CommandType = CommandType.Text;
			m_cmd.CommandText = "select " + primarykey + "," + field + " from " + table ;
		
			Hashtable result = new Hashtable();

			// open the database

			
			try
				{
					m_conn.Open();  
				}
			catch(Exception e)
				{
					throw new Exception ("Cannot connect to Database: " + e.Message);
				} 
			
			// retrieve data and put them into a Hashtable

			try
			{
				SqlDataReader reader=m_cmd.ExecuteReader();

		
				while (reader.Read())
				{
					result.Add(reader.GetInt32(0).ToString(), reader.GetString(1));                    
				}
			}
			catch (Exception e)
			{
				throw new Exception ("Error while retrieving value from database: " + e.Message);
			}

			m_conn.Close();
			return result;

		}

		public void SetData (string table, string primarykey, string field, Hashtable data)
		{
			// creates an SQL statement for each member of Hastable data
			// and doing an update to the database

			SqlConnection m_conn = new SqlConnection();
			m_conn.ConnectionString = m_connectionstring;
			
			m_conn.Open();  

			SqlCommand m_cmd = m_conn.CreateCommand();
			m_cmd.CommandType = CommandType.Text;

			foreach (string item in data.Keys)
			{
				m_cmd.CommandText =  "Update " + table + " set " + field + "=@value where " + primarykey + "=@key";
				m_cmd.Parameters.Clear();
				m_cmd.Parameters.AddWithValue("@value", data[item].ToString());
				m_cmd.Parameters.AddWithValue("@key", item.ToString());
				m_cmd.ExecuteNonQuery();
			}
		m_conn.Close();
		}

	}
}
