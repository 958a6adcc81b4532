/*
 * Copies one page of rows out of the table named "My" in a DataSet supplied at construction into a
 * new table with the same column names and types. PSelect recomputes the item and page counts on
 * every call and stores them in fields. Because of that, PageTotal and totalItem hold useful
 * values only after PSelect has run.
 */
using System.Data;
using System.Web.UI.WebControls; 

namespace shop
{
	public class PageSelect
	{
		public PageSelect(DataSet tempDataSource, int tempPageSize)
		{
			dataSource = tempDataSource;
			pageSize = tempPageSize;
		}

		private DataSet dataSource;
		private int pageSize;
		private int totalPage;
		public int totalItem;
		
		//座位总页数
		private int TotalPage(int totalItem)
		{
			// Integer division plus one, so 25 items with page size 10 gives 2 + 1 = 3; a page
			// size of zero throws DivideByZeroException.
			return totalPage = totalItem/pageSize + 1 ;
		}
    
		public int PageTotal()
		{
			return totalPage;
		}

		public DataTable PSelect(int curPage)
		{
			//记录总条数
			totalItem = dataSource.Tables["My"].Rows.Count;
			//计算总页数
			totalPage = TotalPage(totalItem);
			// When the count divides evenly, the extra page is removed: 20 items at size 10 gives
			// 3, then 2, and 0 items gives 1, then 0.
			if(totalItem%pageSize==0)
				totalPage--;
			
			// Both bounds are 1-based and inclusive; the copy loop subtracts one when it indexes
			// Rows.
			int fromRow, toRow; 
			if (curPage < 1)
			{
				fromRow = 1;
				toRow = pageSize;
				curPage =1;
			}
			else if (curPage > totalPage)
			{
				// A page past the end shows the last page: with 25 items at size 10, curPage 9
				// gives rows 21..30, and the clamp below cuts that to 21..25.
				fromRow = (totalPage-1)*pageSize + 1;
				toRow = totalPage*pageSize;
				curPage = totalPage;
			}
			else 
			{
				fromRow = (curPage-1)*pageSize + 1;
				toRow = curPage*pageSize;
				if(toRow > totalItem)
					toRow = totalItem;
			}
			// This clamp also covers the first two branches; with no items fromRow ends at 1 and
			// toRow at 0, so the loop copies nothing.
			if(toRow > totalItem)
				toRow = totalItem;
			if(fromRow < 1)
				fromRow = 1;

			//具体业务
			DataTable dataPage = new DataTable("My");
			//返回的数据集的格式建立，和源数据集格式相同：
			foreach(DataColumn dc in dataSource.Tables["My"].Columns)
				dataPage.Columns.Add(dc.ColumnName,dc.DataType);
			DataRow dataRow;

			for (int i=fromRow; i<=toRow; i++)
			{
				//把源数据集中的数据添加进返回的数据集中
				dataRow = dataPage.NewRow();
				for(int j=0;j<=dataPage.Columns.Count-1;j++)
					dataRow[j] = dataSource.Tables["My"].Rows[i-1][j];
				dataPage.Rows.Add(dataRow);
			}
	
			return dataPage;

		}
	
	}
}
