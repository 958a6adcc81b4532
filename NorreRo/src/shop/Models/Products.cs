/*
 * Defines the Product entity, keyed by Pid, and the repository that Ninject binds for
 * IStore<Product>. The repository reads and writes products through its own Entities2 context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.Entity;

namespace Shop.Models
{
    public class Product
    {
        public int Pid { get; set; }
        public string ProductName { get; set; }
        public string Price { get; set; }
        public string type { get; set; }
    }
    public class ProductRepository : IStore<Product>
    {
        private Entities2 db = new Entities2();

       

        public void Add(object P)
        {
            db.Products.Add((Product)P);
            db.SaveChanges();
        }
        public void Edit(object P)
        {
            // Attaches the posted product and marks all its columns changed, so SaveChanges
            // updates the row with that Pid.
            db.Entry(P).State = EntityState.Modified;
            db.SaveChanges();
        }
        public void Delete(int id)
        {
            Product Product = db.Products.Find(id);
            db.Products.Remove(Product);
            db.SaveChanges();
        }
        public object Details(int id)
        {
            return db.Products.Find(id);
        }
        public List<Product> viewall()
        {
            return db.Products.ToList();
        }


        //////////////////
        //        دمج البحث 
        ////////////
        public object Search(object p)
        {

            string name = (string)p;
            // Matches ProductName exactly and returns the query unexecuted, so the database does
            // the filtering only when the caller enumerates it.
            var MyProducts = db.Products.Where(val => val.ProductName == name);
            return MyProducts;

        }
    }
}
