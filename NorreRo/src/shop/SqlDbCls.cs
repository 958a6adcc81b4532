/*
 * Runs the SQL text in strSql against the ODBC connection string read from the ConnectionString
 * app setting. The text runs either as a non-query or as a query whose rows fill a DataSet table
 * named "My", which every page reads back through Tables["My"]. The parameterless constructor
 * leaves strSql unset.
 */
using System.Data;
using System.Data.Odbc;
using System.Configuration;

namespace shop
{
	public class SqlDbCls
	{
		private string strSql;
		private string connStr;

		public SqlDbCls()
		{
			connStr = ConfigurationSettings.AppSettings["ConnectionString"];
		}
		public SqlDbCls(string sql)
		{      
			strSql = sql;
			connStr = ConfigurationSettings.AppSettings["ConnectionString"];
		}

		public void ExecuteSql()
		{
			OdbcConnection myConnection = new OdbcConnection(connStr);
			if (myConnection.State.ToString()=="open")
				myConnection.Close();
			myConnection.Open();
			OdbcCommand myCommand = new OdbcCommand(strSql,myConnection);
			// The affected-row count that ExecuteNonQuery returns is discarded, so callers cannot
			// tell whether any row changed.
			myCommand.ExecuteNonQuery();
			myConnection.Close();
		}

		public DataSet SelectSql()
		{
			OdbcConnection myConn = new OdbcConnection(connStr);
			//连接SQL服务器并创建数据集
			OdbcDataAdapter myAdapter = new OdbcDataAdapter(strSql, myConn);
			// No explicit Open is needed: Fill opens a closed connection and closes it again when
			// done.
			DataSet myDataSet = new DataSet();
			//用产生的数据列表填充数据集
			myAdapter.Fill(myDataSet,"My");

			return myDataSet;

		}
		
		public DataSet SelectFromDb()
		{
			OdbcConnection myConn = new OdbcConnection(connStr);
			//连接SQL服务器并创建数据集
			OdbcDataAdapter myAdapter = new OdbcDataAdapter(strSql, myConn);
			// Same body as SelectSql; pages call the two interchangeably.
			DataSet myDataSet = new DataSet();
			//用产生的数据列表填充数据集
			myAdapter.Fill(myDataSet,"My");
			return myDataSet;
		}


	}
}
