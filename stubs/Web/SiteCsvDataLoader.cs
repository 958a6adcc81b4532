// Part of the stand-in for the shop's database behind Entities2 (Effort.EF6, in memory): Effort's CsvDataLoader takes
// only an absolute folder, so Web.config names this loader with a site-relative one ("~/App_Data/Entities2"); it maps
// the folder to the site's path and lets Effort's CsvDataLoader read the tables' CSV files from there.
using System.Web.Hosting;
using Effort.DataLoaders;

namespace Web.Stubs
{
    public class SiteCsvDataLoader : IDataLoader
    {
        public string Argument { get; set; }

        public ITableDataLoaderFactory CreateTableDataLoaderFactory()
        {
            return new CsvDataLoader(HostingEnvironment.MapPath(Argument)).CreateTableDataLoaderFactory();
        }
    }
}
