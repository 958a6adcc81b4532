/*
 * Tests the MVC part of the site over HTTP, using Browser on the shared SiteFixture. The tests
 * cover admin sign-in and sign-out, admin and product create, edit and delete, a picture upload,
 * redirects home for signed-out visitors, and the refusal of posts without the anti-forgery token.
 * Submit posts a page's form, with its rendered fields and token, to the form's own action.
 * SignedIn returns a browser whose cookies hold an admin session. NewName keeps rows made by
 * different tests apart in the shared database.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace shop.Web.Tests;

/// <summary>The MVC part's jobs over HTTP through the started site, then its session and anti-forgery rules.</summary>
[Collection(SiteCollection.Name)]
public class MvcTests(SiteFixture site)
{
    /// <summary>
    /// The seed is TickCount masked to 0–65535, so separate runs start from different numbers. For
    /// example, a seed of 1000 gives m1001 as the first name. Interlocked.Increment gives every
    /// call a distinct number.
    /// </summary>
    static int next = Environment.TickCount & 0xffff;
    static string NewName() => "m" + Interlocked.Increment(ref next);

    /// <summary>
    /// Turns flat pairs into a field map: F("name", "a", "password", "b") gives {name: a, password:
    /// b}. A repeated key keeps its last value, and an odd count throws on kv[i + 1].
    /// </summary>
    static Dictionary<string, string> F(params string[] kv)
    {
        var d = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
        return d;
    }

    /// <summary>Submits the page's form (its fields, the token included, plus what is typed) to the form's action.</summary>
    async Task<Page> Submit(Browser b, Page page, Dictionary<string, string>? typed = null)
    {
        // Takes the first form's action attribute. HtmlDecode turns &amp; in the markup back into
        // &. With no form the match is empty, and "" resolves to the site's base address.
        var action = WebUtility.HtmlDecode(Regex.Match(page.Html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
        // Swapping the page's address for the action makes the post go where the form points, not
        // to the URL the page came from.
        return await b.Click(page with { Address = new Uri(site.BaseAddress, action) }, "submit", typed);
    }

    async Task<Browser> SignedIn()
    {
        var b = site.NewBrowser();
        // A good admin login redirects to /My/AfterLogin; any other landing fails the helper.
        var after = await Submit(b, await b.Get("My/Login"), F("name", "admin", "password", "admin123"));
        Assert.Equal("/My/AfterLogin", after.Address.AbsolutePath);
        return b;
    }

    static bool AtHome(Page page) => page.Address.AbsolutePath.Equals("/home", StringComparison.OrdinalIgnoreCase);

    [Fact]
    public async Task admin_signs_in_and_out_and_a_wrong_password_is_refused()
    {
        var b = await SignedIn();
        var after = await b.Get("My/AfterLogin");
        Assert.Contains("Welcome admin", after.Html);
        // While signed in, the login page redirects straight back to AfterLogin.
        Assert.Equal("/My/AfterLogin", (await b.Get("My/Login")).Address.AbsolutePath);

        // Posting the AfterLogin page's form signs out. After that, AfterLogin sends the browser
        // back to the login page.
        var home = await Submit(b, after);
        Assert.True(AtHome(home));
        Assert.Contains("My/Login", home.Html);
        Assert.Equal("/My/Login", (await b.Get("My/AfterLogin")).Address.AbsolutePath);

        var wrong = site.NewBrowser();
        var again = await Submit(wrong, await wrong.Get("My/Login"), F("name", "admin", "password", "nope"));
        // A wrong password re-renders the login page with 200, not an error, and no session is
        // started.
        Assert.Equal(HttpStatusCode.OK, again.Status);
        Assert.Equal("/My/Login", again.Address.AbsolutePath);
        Assert.Equal("/My/Login", (await wrong.Get("My/AfterLogin")).Address.AbsolutePath);
    }

    [Fact]
    public async Task admins_are_listed_created_edited_and_deleted()
    {
        var b = await SignedIn();
        var name = NewName();
        var list = await Submit(b, await b.Get("My/Create"), F("name", name, "password", "pw1"));
        Assert.Equal("/My", list.Address.AbsolutePath);
        // The id is the cell just before the cell holding the unique name. It stays empty if no
        // such row exists, which the next assert catches.
        var id = Regex.Match(list.Html, $@"<td>(\d+)</td>\s*<td>{name}</td>").Groups[1].Value;
        Assert.NotEqual("", id);

        Assert.Contains("Name: " + name, (await b.Get("My/Details/" + id)).Html);
        // Only the name is typed; the other fields are posted as the edit form rendered them.
        list = await Submit(b, await b.Get("My/Edit/" + id), F("name", name + "x"));
        Assert.Contains($"<td>{name}x</td>", list.Html);

        var signIn = site.NewBrowser();
        // The renamed admin signs in with the original password, which shows the edit left the
        // password unchanged.
        var after = await Submit(signIn, await signIn.Get("My/Login"), F("name", name + "x", "password", "pw1"));
        Assert.Equal("/My/AfterLogin", after.Address.AbsolutePath);

        list = await Submit(b, await b.Get("My/Delete/" + id));
        Assert.DoesNotContain(name, list.Html);
        Assert.Equal(HttpStatusCode.NotFound, (await b.Get("My/Details/" + id)).Status);
    }

    [Fact]
    public async Task products_are_listed_created_edited_deleted_and_a_picture_uploaded()
    {
        var b = await SignedIn();
        var name = NewName();
        var list = await Submit(b, await b.Get("Product/Create"), F("ProductName", name, "Price", "12", "type", "Shoes"));
        Assert.Equal("/Product", list.Address.AbsolutePath);
        Assert.Contains("Running shoes", list.Html);
        var id = Regex.Match(list.Html, $@"<td>(\d+)</td>\s*<td>{name}</td>").Groups[1].Value;

        // A fresh browser with no session opens the details, so product details are public.
        var details = await site.NewBrowser().Get("Product/Details/" + id);
        Assert.Contains($"<h2>{name}</h2>", details.Html);
        Assert.Contains("Price: 12", details.Html);

        list = await Submit(b, await b.Get("Product/Edit/" + id), F("Price", "15"));
        Assert.Contains("Price: 15", (await b.Get("Product/Details/" + id)).Html);

        list = await Submit(b, await b.Get("Product/Delete/" + id));
        Assert.DoesNotContain(name, list.Html);
        Assert.Equal(HttpStatusCode.NotFound, (await b.Get("Product/Details/" + id)).Status);

        var file = name + ".png";
        // Posts three bytes as a file field to Product/Save, along with the list page's fields.
        // The file must land under SiteDir/UploadedFiles byte for byte, and the test removes it
        // afterwards.
        var saved = await b.PostMultipart(list with { Address = new Uri(site.BaseAddress, "Product/Save") }, "submit", "file", file, [1, 2, 3]);
        Assert.Equal(HttpStatusCode.OK, saved.Status);
        var path = Path.Combine(site.SiteDir, "UploadedFiles", file);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        File.Delete(path);

        Assert.Contains("<h2>Clothing</h2>", (await b.Get("Product/Clothing")).Html);
        Assert.Contains("<h2>Shoes</h2>", (await b.Get("Product/Shoes")).Html);
    }

    [Fact]
    public async Task Signed_out_the_list_and_form_pages_send_to_home()
    {
        var b = site.NewBrowser();
        // Every admin and product list or form page sends a visitor without a session home;
        // AfterLogin is the exception and sends to the login page.
        foreach (var path in new[] { "My", "My/Details/1", "My/Create", "My/Edit/1", "My/Delete/1", "Product", "Product/Create", "Product/Edit/2", "Product/Delete/2" })
            Assert.True(AtHome(await b.Get(path)), path);
        Assert.Equal("/My/Login", (await b.Get("My/AfterLogin")).Address.AbsolutePath);

        // A Page with empty Html has no form fields and no token. The test posts it without a
        // session, then checks with a signed-in browser that no product named x was created.
        var posted = await b.Click(new Page(new Uri(site.BaseAddress, "Product/Create"), HttpStatusCode.OK, ""), "submit", F("ProductName", "x"));
        Assert.True(AtHome(posted));
        Assert.DoesNotContain("<td>x</td>", (await (await SignedIn()).Get("Product")).Html);
    }

    [Fact]
    public async Task Posts_without_the_anti_forgery_token_are_refused()
    {
        var b = site.NewBrowser();
        // The login post goes without the anti-forgery token. The site answers 500, the body names
        // HttpAntiForgeryException, and no session results.
        var login = await b.Click(new Page(new Uri(site.BaseAddress, "My/Login"), HttpStatusCode.OK, ""), "submit", F("name", "admin", "password", "admin123"));
        Assert.Equal(HttpStatusCode.InternalServerError, login.Status);
        Assert.Contains("HttpAntiForgeryException", login.Html);
        Assert.Equal("/My/Login", (await b.Get("My/AfterLogin")).Address.AbsolutePath);

        var admin = await SignedIn();
        // Even with a valid admin session, a delete posted without the token fails, and product 2
        // still has a details page.
        var delete = await admin.Click(new Page(new Uri(site.BaseAddress, "Product/Delete/2"), HttpStatusCode.OK, ""), "submit");
        Assert.Equal(HttpStatusCode.InternalServerError, delete.Status);
        Assert.Equal(HttpStatusCode.OK, (await admin.Get("Product/Details/2")).Status);
    }
}
