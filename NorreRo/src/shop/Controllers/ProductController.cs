/*
 * Serves product pages through an IStore<Product> that Ninject injects into the constructor, so
 * every data call goes through that repository. Listing, creating, editing, deleting and uploading
 * check Session["LogedUserID"] for the Admin set at login and otherwise redirect to the home page.
 * Details, Clothing and Shoes render for anyone. The repository's Details returns object, so
 * results are cast back to Product before use.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using Shop.Models;

namespace Shop.Controllers
{
    public class ProductController : Controller
    {
        private IStore<Product> Iproduct;
        
        public ProductController(IStore<Product> ProductRepository )
        {
            Iproduct = ProductRepository;
        }

        public ActionResult Index()//عرض كل المنتجات 
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
                return View(Iproduct.viewall());
            else
                return RedirectToAction("Index", "home");
        }

        public ActionResult Details(int id = 0)
        {

            // The cast is needed because Details returns object. Find's null for an unknown id
            // passes through the cast and becomes HttpNotFound.
            Product product = (Product)Iproduct.Details(id);
            if (product == null)
            {
                return HttpNotFound();
            }
            return View(product);
        }

        public ActionResult Create()
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
                return View();
            else
                return RedirectToAction("Index", "home");
        }

        [HttpPost]
        [AllowAnonymous]
        public ActionResult Create(Product product)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                // A logged-in admin whose product fails validation falls through to the home
                // redirect, the same as a visitor with no session. The form is not shown again.
                if (ModelState.IsValid)
                {
                    Iproduct.Add(product);
                    return RedirectToAction("Index");
                }
            }
            return RedirectToAction("Index", "home");
        }

        public ActionResult Edit(int id = 0)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                Product product = (Product)Iproduct.Details(id);
                if (product == null)
                {
                    return HttpNotFound();
                }
                return View(product);
            }
            else
                return RedirectToAction("Index", "home");
        }

        [HttpPost]
        public ActionResult Edit(Product product)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                if (ModelState.IsValid)
                {
                    // The repository saves the posted product as a modified entity, so its Pid
                    // decides which row is overwritten.
                    Iproduct.Edit(product);
                    return RedirectToAction("Index");
                }
                return View(product);
            }
            else
                return RedirectToAction("Index", "home");
        }

        public ActionResult Delete(int id = 0)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                Product product = (Product)Iproduct.Details(id);
                if (product == null)
                {
                    return HttpNotFound();
                }
                return View(product);
            }
            else
                return RedirectToAction("Index", "home");
        }
        //لاجراء الحذف
        [HttpPost]
        [ActionName("Delete")]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteConfirmed(int id)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                // The posted id goes straight to the repository, with no lookup in this action
                // first.
                Iproduct.Delete(id);
                return RedirectToAction("Index");
            }
            else
                return RedirectToAction("Index", "home");

        }
        //مهم جددد لعملية انزال الصورة 
        [HttpPost]
        public ActionResult Save()
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                // Each uploaded file in the request is saved in turn. With no files the loop does
                // nothing, and the Index view is still returned.
                for (int i = 0; i < Request.Files.Count; i++)
                {
                    HttpPostedFileBase file = Request.Files[i];
                    // Path.GetFileName drops any folder part sent by the client, so files land
                    // directly in the site's UploadedFiles folder under their own names.
                    file.SaveAs(Server.MapPath("~/UploadedFiles/" + Path.GetFileName(file.FileName)));
                }
                // Index is rendered here without a model, unlike the Index action, which passes
                // the product list.
                return View("Index");
            }
            else
                return RedirectToAction("Index", "home");



        }
        public ActionResult Clothing()
        {
            return View();
        }
        public ActionResult Shoes()
        {
            return View();
        }
    }
}
