/*
 * Entity Framework context over the Admins and Products tables. Its connection and model come from
 * the Entities2 connection string.
 */
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Shop.Models
{
    public class Entities2 : DbContext
    {
       public Entities2() : base("name=Entities2") { }

    protected override void OnModelCreating(DbModelBuilder modelBuilder)
    {
        // Throwing here stops Code First from building a model.
        throw new UnintentionalCodeFirstException();
    }

        public DbSet<Admin> Admins { get; set; }
        public DbSet<Product> Products { get; set; }
    }
}
