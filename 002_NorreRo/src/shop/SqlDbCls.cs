using System.Data;
using System.Data.OleDb;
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
			OleDbConnection myConnection = new OleDbConnection(connStr);
			if (myConnection.State.ToString()=="open")
				myConnection.Close();
			myConnection.Open();
			OleDbCommand myCommand = new OleDbCommand(strSql,myConnection);
			myCommand.ExecuteNonQuery();
			myConnection.Close();
		}

		public DataSet SelectSql()
		{
			OleDbConnection myConn = new OleDbConnection(connStr);
			//连接SQL服务器并创建数据集
			OleDbDataAdapter myAdapter = new OleDbDataAdapter(strSql, myConn);
			DataSet myDataSet = new DataSet();
			//用产生的数据列表填充数据集
			myAdapter.Fill(myDataSet,"My");

			return myDataSet;

		}
		
		public DataSet SelectFromDb()
		{
			OleDbConnection myConn = new OleDbConnection(connStr);
			//连接SQL服务器并创建数据集
			OleDbDataAdapter myAdapter = new OleDbDataAdapter(strSql, myConn);
			DataSet myDataSet = new DataSet();
			//用产生的数据列表填充数据集
			myAdapter.Fill(myDataSet,"My");
			return myDataSet;
		}


	}
}
