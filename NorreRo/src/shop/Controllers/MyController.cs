/*
 * Manages administrator accounts and admin login through MVC actions backed by an Entities2
 * context that lives as long as the controller. Login stores the matching Admin entity itself in
 * Session["LogedUserID"]. The listing, details, create, edit and delete actions test that key and
 * send visitors without it to the home page's Index. Lookups use Find by primary key and answer
 * HttpNotFound when no row matches. LogOff empties the session, and Dispose releases the context
 * when MVC disposes the controller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Shop.Models;

namespace Shop.Controllers
{
    public class MyController : Controller
    {
        /// <summary>
        /// One context serves each controller instance and is released in Dispose, while the login
        /// POST opens its own separate context.
        /// </summary>
        private Entities2 db = new Entities2();
        [AllowAnonymous]
        public ActionResult Index()
        {
            // The session value is cast with as, so both a missing key and a non-Admin object give
            // null and lead to the redirect.
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
                return View(db.Admins.ToList());
            else
                return RedirectToAction("Index", "home");
        }

        /// <summary>
        /// id defaults to 0 when the route has none, and Find treats 0 as an ordinary key, so with
        /// no row 0 the result is HttpNotFound.
        /// </summary>
        public ActionResult Details(int id = 0)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                Admin admin = db.Admins.Find(id);
                if (admin == null)
                {
                    return HttpNotFound();
                }
                return View(admin);
            }
            else
                return RedirectToAction("Index", "home");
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
        public ActionResult Create(Admin admin)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                // When validation fails, the posted admin is shown again so the form keeps its
                // values and error messages.
                if (ModelState.IsValid)
                {
                    db.Admins.Add(admin);
                    db.SaveChanges();
                    return RedirectToAction("Index");
                }

                return View(admin);
            }
            else
                return RedirectToAction("Index", "home");
        }

        public ActionResult Edit(int id = 0)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                Admin admin = db.Admins.Find(id);
                if (admin == null)
                {
                    return HttpNotFound();
                }
                return View(admin);
            }
            else
                return RedirectToAction("Index", "home");
        }

        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult Edit(Admin admin)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                if (ModelState.IsValid)
                {
                    // Marking the detached posted entity Modified makes SaveChanges update every
                    // mapped column of the row with that Id, without loading the row first.
                    db.Entry(admin).State = EntityState.Modified;
                    db.SaveChanges();
                    return RedirectToAction("Index");
                }
                return View(admin);
            }
            else
                return RedirectToAction("Index", "home");
        }

        public ActionResult Delete(int id = 0)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                Admin admin = db.Admins.Find(id);
                if (admin == null)
                {
                    return HttpNotFound();
                }
                return View(admin);
            }
            else
                return RedirectToAction("Index", "home");
        }

        /// <summary>
        /// ActionName maps this POST to the Delete URL, beside the GET Delete that only shows the
        /// confirmation page.
        /// </summary>
        [ValidateAntiForgeryToken]
        [ActionName("Delete")]
        [AllowAnonymous]
        [HttpPost]
        public ActionResult DeleteConfirmed(int id)
        {
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                // The row is looked up again on post, so a missing row answers HttpNotFound before
                // Remove is reached.
                Admin admin = db.Admins.Find(id);
                if (admin == null)
                {
                    return HttpNotFound();
                }
                db.Admins.Remove(admin);
                db.SaveChanges();
                return RedirectToAction("Index");
            }
            else
                return RedirectToAction("Index", "home");
        }

        [AllowAnonymous]
        public ActionResult Login()
        {
            // A visitor who is already logged in skips the form and goes to AfterLogin.
            var UserSession = Session["LogedUserID"] as Admin;
            if (UserSession != null)
            {
                return RedirectToAction("AfterLogin");
            }
            return View();
        }

        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult Login(Admin A)
        {
            if (ModelState.IsValid)
            {
                using (Entities2 db = new Entities2())
                {
                    // The posted name and password must both match the same stored row, and
                    // FirstOrDefault gives null when no row matches.
                    var Admin = db.Admins.Where(a => a.name.Equals(A.name) && a.password.Equals(A.password)).FirstOrDefault();
                    if (Admin != null)
                    {
                        // The whole Admin entity goes into the session, and that object is what
                        // the other actions test for.
                        Session["LogedUserID"] = Admin;
                        return RedirectToAction("AfterLogin");
                    }
                }
            }
            // Reached on invalid input or when nothing matches. This overload renders the Login
            // view with "Account" passed as the master page name.
            return View("Login", "Account");
        }
        [AllowAnonymous]
        public ActionResult AfterLogin()
        {
            // This only checks that the key holds something, not that it is an Admin as the other
            // actions require.
            if (Session["LogedUserID"] != null)
                return View();
            else
                return RedirectToAction("Login");
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult LogOff()
        {
            // Clear empties the session for the rest of this request, and Abandon ends it for
            // later requests.
            Session["LogedUserID"] = null;
            Session.Clear();
            Session.Abandon();
            return RedirectToAction("Index", "Home");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
