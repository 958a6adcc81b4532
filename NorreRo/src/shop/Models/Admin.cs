/*
 * Defines the Admin entity, whose name and password are required, and an Entity Framework
 * repository for IStore<Admin> over its own Entities2 context. Each write calls SaveChanges at
 * once, so every method is its own unit of work.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.Entity;

namespace Shop.Models
{
    public class Admin
    {
        public int Id { get; set; }
        [Required]
        public string name { get; set; }
        [Required(ErrorMessage = "Enter Password", AllowEmptyStrings = false)]
        [DataType(DataType.Password)]
        public string password { get; set; }
    }
    /// <summary>
    /// Arguments arrive as object and are cast, so passing anything other than an Admin to Add
    /// throws InvalidCastException.
    /// </summary>
    public class AdminRepository : IStore<Admin> {
        private Entities2 db = new Entities2();
        
        public void Add(object A)
        {
            db.Admins.Add((Admin)A);
            db.SaveChanges();
        }
        public void Edit(object A)
        {
            db.Entry(A).State = EntityState.Modified;
            db.SaveChanges();
        }
        public void Delete(int id)
        {
            Admin Admin = db.Admins.Find(id);
            db.Admins.Remove(Admin);
            db.SaveChanges();
        }
        public object Details(int id)
        {
            return db.Admins.Find(id);
        }
        public List<Admin> viewall()
        {
            return db.Admins.ToList();
        }
        

    public object Search(object p)
        {
           
        string name = (string)p;
            // Returns the query itself. It runs only when the caller enumerates it, using this
            // repository's context.
            var MyAdmins = db.Admins.Where(val => val.name == name);
            return MyAdmins;

        }
    }
}
