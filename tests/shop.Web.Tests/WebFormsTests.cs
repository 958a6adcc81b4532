/*
 * Drives the WebForms shop over HTTP through its pages: category lists and paging, search, product
 * detail and reviews, registration and sign-in, cart, checkout, order lookup, upload, the visit
 * counter, and the admin pages. A second group of tests covers the validation messages and access
 * guards. Click posts the whole rendered form, including view state and event validation, so the
 * server treats it as a normal postback; image buttons are sent as name.x/name.y. PostBack fills
 * __EVENTTARGET for link buttons such as the pager. The helpers build on each other: NewUser
 * registers and signs in a fresh name, PlaceOrder fills the session cart and submits checkout, and
 * Admin signs in to the admin area.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace shop.Web.Tests;

/// <summary>The WebForms shop's jobs, each through its pages over HTTP, then the rules they check.</summary>
[Collection(SiteCollection.Name)]
public class WebFormsTests(SiteFixture site)
{
    /// <summary>
    /// The same unique-name scheme as the MVC tests, with a "u" prefix so the two test classes
    /// never produce the same name.
    /// </summary>
    static int next = Environment.TickCount & 0xffff;
    static string NewName() => "u" + Interlocked.Increment(ref next);

    static Dictionary<string, string> F(params string[] kv)
    {
        var d = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
        return d;
    }

    /// <summary>
    /// Returns the full name attribute that ends with endsWith. Controls inside grids and user
    /// controls get prefixed names, and the post must use the prefixed form. index picks the row,
    /// for example 0 for the first cart line; too few matches throws.
    /// </summary>
    static string FieldName(Page page, string endsWith, int index = 0) =>
        Regex.Matches(page.Html, $"name=\"([^\"]*{Regex.Escape(endsWith)})\"")[index].Groups[1].Value;

    /// <summary>
    /// Counts literal occurrences of the text. Tests use it to count product links on a page.
    /// </summary>
    static int Count(Page page, string text) => Regex.Matches(page.Html, Regex.Escape(text)).Count;

    async Task<Page> SignIn(Browser b, string user, string password)
    {
        var page = await b.Get("userEntry.aspx");
        // The sign-in form's submit is an image button, so it is sent as ImageButton1.x/.y rather
        // than as a named value.
        return await b.Click(page, "ImageButton1", F("txtName", user, "txtPassWord", password), image: true);
    }

    /// <summary>userRegirst.aspx (name check) → regirst.aspx → userEntry.aspx.</summary>
    async Task<Page> Register(Browser b, string user, string password, string heardFrom = "1")
    {
        var check = await b.Get("userRegirst.aspx");
        // The name check redirects to regirst.aspx with the name in the query. That query value is
        // how the registration form knows whose account it is.
        var form = await b.Click(check, "ImageButton2", F("txtName1", user), image: true);
        Assert.Contains("regirst.aspx?userName=" + user, form.Address.ToString());
        // Both password boxes get the same value, and Select5 carries heardFrom. The refusal test
        // passes "0" for it; every other caller uses the default "1".
        return await b.Click(form, "btnSubmit", F("txtPassA", password, "txtPassB", password, "txtQues", "q", "txtAns", "a",
            "txtName", "王五", "txtPhone", "010-1234", "txtEmail", user + "@example.com", "txtAddress", "上海", "txtPost", "200000",
            "Select5", heardFrom), image: true);
    }

    async Task<Browser> NewUser()
    {
        var b = site.NewBrowser();
        var name = NewName();
        await Register(b, name, "pw1");
        // A successful sign-in lands on default.aspx.
        Assert.Contains("default.aspx", (await SignIn(b, name, "pw1")).Address.ToString());
        return b;
    }

    /// <summary>pubCart.aspx for each product, then checkOut.aspx's submit; returns the order number.</summary>
    async Task<string> PlaceOrder(Browser b, string payment, params int[] productIds)
    {
        // Each GET on pubCart.aspx adds that product to the cart held in this browser's session.
        foreach (var id in productIds) await b.Get("pubCart.aspx?ProductId=" + id);
        var checkout = await b.Get("checkOut.aspx");
        var done = await b.Click(checkout, "btnSure", F("dropFMode", payment));
        Assert.Contains("checkOutComplete.aspx", done.Address.ToString());
        // The order number comes from the completion page's query string; if it is absent the
        // helper returns "".
        return Regex.Match(done.Address.Query, @"OrderId=(\d+)").Groups[1].Value;
    }

    async Task<Browser> Admin()
    {
        var b = site.NewBrowser();
        var login = await b.Get("admin/login.aspx");
        var page = await b.Click(login, "Button1", F("txtName", "admin", "txtPassWord", "admin123"));
        // Admin login success lands on the list of open orders (lei=no).
        Assert.Contains("admin/orderNo.aspx?lei=no", page.Address.ToString());
        return b;
    }

    [Fact]
    public async Task home_lists_categories_and_signs_in()
    {
        var b = site.NewBrowser();
        var home = await b.Get("default.aspx");
        Assert.Contains("<b>书籍</b>", home.Html);
        Assert.Contains("productClass.aspx?ClassName=小说", home.Html);
        Assert.Contains("<option value=\"数码\">数码</option>", home.Html);
        Assert.Contains("你尚未登陆", home.Html);

        // Signs in from the small box on the home page, not from userEntry.aspx; the greeting and
        // the my-orders link then appear.
        var signedIn = await b.Click(home, "imgBtnLoing", F("txtUserName", "demo", "txtPassWord", "demo123"), image: true);
        Assert.Contains("demo您好，欢迎光临!", signedIn.Html);
        Assert.Contains("查看我的订单", signedIn.Html);
    }

    [Fact]
    public async Task product_lists_by_class_hot_new_news_and_promotions()
    {
        var b = site.NewBrowser();
        // This class has 11 products in stock. At 10 a page, page 1 shows 10 cart links and a page
        // total of 2, and page 2 shows the remaining 1.
        var cls = await b.Get("productClass.aspx?ClassName=" + Uri.EscapeDataString("计算机"));
        Assert.Equal(10, Count(cls, "pubCart.aspx?ProductId="));
        Assert.Contains("<span id=\"pTotal\">2</span>", cls.Html);
        var page2 = await b.PostBack(cls, "nextPage");
        Assert.Equal(1, Count(page2, "pubCart.aspx?ProductId="));
        Assert.Contains("<span id=\"pageNow\">2</span>", page2.Html);

        var hot = await b.Get("productHot.aspx");
        // The hot list is checked for its order of two products and for leaving out the product
        // with no stock.
        Assert.True(hot.Html.IndexOf("Nokia 3310") < hot.Html.IndexOf("Canon 相机"));
        Assert.DoesNotContain("Kodak", hot.Html); // out of stock

        var home = await b.Get("default.aspx");
        Assert.Contains("newsDetail.aspx?NewsId=1", home.Html);       // news (type 1)
        Assert.Contains("相机八折促销", home.Html);                      // promotion (type 2)
        Assert.Contains("C# 编程 第11版", home.Html);                   // newest products
        Assert.Contains("Nokia 3310 手机", home.Html);                  // most clicked
    }

    [Fact]
    public async Task search_by_name_and_price_range_from_the_search_box()
    {
        var b = site.NewBrowser();
        var home = await b.Get("default.aspx");
        // The home page's search box posts name and price range. The search page then shows the
        // keyword, which checks the '#' was not lost on the way.
        var found = await b.Click(home, "imgBtnSearch", F("txtName", "C# 编程", "txtStartPrice", "60", "txtEndPrice", "65"), image: true);
        Assert.Contains("productSearch.aspx", found.Address.ToString());
        Assert.Contains("关键字：C# 编程", found.Html);   // '#' and the rest reach the search encoded
        Assert.Contains("C# 编程 第5版", found.Html);
        Assert.DoesNotContain("C# 编程 第6版", found.Html);

        // On the search page the box is a user control, so its field and button names carry the
        // productSearch1$ prefix.
        var cheap = await b.Click(found, "productSearch1$imgBtnSearch",
            F("productSearch1$txtName", "C# 编程", "productSearch1$txtStartPrice", "60", "productSearch1$txtEndPrice", "62"), image: true);
        Assert.Contains("C# 编程 第2版", cheap.Html);
        Assert.DoesNotContain("C# 编程 第3版", cheap.Html);
        var byControl = await b.Click(cheap, "productSearch1$imgBtnSearch", F("productSearch1$txtName", "相机"), image: true);
        Assert.Contains("Canon 相机 EOS", byControl.Html);
        Assert.DoesNotContain("Kodak", byControl.Html); // stock 0 is not offered
        // Searching by query string with no prices still finds the product, so the price range is
        // optional.
        Assert.Contains("Canon 相机 EOS", (await b.Get("productSearch.aspx?productName=" + Uri.EscapeDataString("相机"))).Html); // no price given
    }

    [Fact]
    public async Task product_detail_counts_clicks_and_takes_reviews()
    {
        var b = site.NewBrowser();
        var first = await b.Get("productDetail.aspx?ProductId=2");
        Assert.Contains("红楼梦", first.Html);
        // The click count is read first. A second visit must show exactly one more, so the test
        // works whatever the count already was.
        var clicks = int.Parse(Regex.Match(first.Html, @"点击次数：</span>(\d+)").Groups[1].Value);
        var again = await b.Get("productDetail.aspx?ProductId=2");
        Assert.Contains("点击次数：</span>" + (clicks + 1), again.Html);

        // A review posted from the detail page shows up at once on the returned page.
        var reviewed = await b.Click(again, "btnReView", F("txtName", "赵六", "txtContent", "经典"));
        Assert.Contains("<b>赵六</b>", reviewed.Html);
        Assert.Contains("经典", reviewed.Html);
    }

    [Fact]
    public async Task news_detail()
    {
        var page = await site.NewBrowser().Get("newsDetail.aspx?NewsId=1");
        Assert.Contains("本店开业", page.Html);
        Assert.Contains("会员购物享受会员价", page.Html);
    }

    [Fact]
    public async Task register_then_sign_in()
    {
        var b = site.NewBrowser();
        var name = NewName();
        var entry = await Register(b, name, "secret");
        Assert.Contains("userEntry.aspx", entry.Address.ToString());
        var home = await SignIn(b, name, "secret");
        Assert.Contains(name + "您好，欢迎光临!", home.Html);
    }

    [Fact]
    public async Task cart_adds_changes_quantity_and_removes()
    {
        var b = site.NewBrowser();
        await b.Get("pubCart.aspx?ProductId=1");
        var cart = await b.Get("pubCart.aspx?ProductId=3");
        Assert.Contains("shoppingCart.aspx", cart.Address.ToString());
        // Products 1 and 3 cost 35 and 280, so the cart total is 315.
        Assert.Contains("<span id=\"Label1\">315</span>", cart.Html); // 35 + 280

        // The quantity box of row 0 and the remove box of row 1 are addressed by their full
        // row-prefixed names.
        var qty = FieldName(cart, "txtNumber", 0);
        var remove = FieldName(cart, "chkRemove", 1);
        // Quantity 2 for product 1 and "on" for the second row's remove box give 2 × 35 = 70, and
        // product 3's row is gone.
        var changed = await b.Click(cart, "imgUpdateCart", F(qty, "2", remove, "on"), image: true);
        Assert.Contains("<span id=\"Label1\">70</span>", changed.Html);
        Assert.DoesNotContain("Nokia", changed.Html);

        // Clearing the cart brings the total to 0.
        var cleared = await b.Click(changed, "imgBtnClear", image: true);
        Assert.Contains("<span id=\"Label1\">0</span>", cleared.Html);
    }

    [Fact]
    public async Task checkout_saves_the_order_and_its_lines()
    {
        var b = await NewUser();
        await b.Get("pubCart.aspx?ProductId=1");
        var checkout = await b.Get("checkOut.aspx");
        // Checkout is pre-filled from the registration details of the signed-in user, and the
        // total of 35 matches the one product in the cart.
        Assert.Contains("value=\"王五\"", checkout.Html);               // the user's details
        Assert.Contains("<span id=\"Label1\">35</span>", checkout.Html);
        var done = await b.Click(checkout, "btnSure", F("dropFMode", "网上支付"));
        Assert.Contains("checkOutComplete.aspx", done.Address.ToString());
        Assert.Contains("请通过网上支付付款", done.Html);
        // After a successful order the session cart is emptied.
        Assert.Contains("<span id=\"Label1\">0</span>", (await b.Get("shoppingCart.aspx")).Html); // cart emptied
    }

    [Fact]
    public async Task order_lookup_shows_lines_total_and_status()
    {
        var b = await NewUser();
        // Two orders from one user: the first holds products 1 and 2, the second product 3. The
        // admin then marks the first as processed.
        var first = await PlaceOrder(b, "货到付款", 1, 2);
        var second = await PlaceOrder(b, "货到付款", 3);
        await (await Admin()).Get("admin/OrderOk.aspx?OrderId=" + first);
        var mine = await b.Get("queryOrder.aspx");
        Assert.Contains("queryOrder.aspx?OrderId=" + first, mine.Html);
        // With no order chosen, the lookup shows the newest order: 280 is the second order's
        // total, and its status is still unprocessed.
        Assert.Contains("<span id=\"Label1\">280</span>", mine.Html);   // newest order shown first
        Assert.Contains("<span id=\"Label2\">未处理</span>", mine.Html);

        var looked = await b.Click(mine, "Button1", F("TextBox1", first));
        Assert.Contains("OrderId=" + first, looked.Address.ToString());
        // Looking up the first order gives 35 + 50 = 85 and its own processed status, so the
        // status shown follows the order asked for.
        Assert.Contains("<span id=\"Label1\">85</span>", looked.Html); // 35 + 50
        Assert.Contains("<span id=\"Label2\">已处理</span>", looked.Html); // the first order's own status
        Assert.Contains("红楼梦", looked.Html);
        Assert.NotEqual(first, second);

        var other = await NewUser();
        // Another user who types the first order's number gets none of its lines.
        var notMine = await other.Click(await other.Get("queryOrder.aspx"), "Button1", F("TextBox1", first));
        Assert.DoesNotContain("红楼梦", notMine.Html);                 // another user's order number shows nothing
    }

    [Fact]
    public async Task upload_visit_counter_and_test_page()
    {
        var b = site.NewBrowser();
        var up = await b.Get("fileUp.aspx");
        // A .gif upload is accepted; a .txt upload, or a post with no file at all, gets the
        // not-allowed message.
        var uploaded = await b.PostMultipart(up, "Button1", "File1", "photo.gif", "GIF89a"u8.ToArray());
        Assert.Contains("文件上传成功！", uploaded.Html);
        Assert.Contains("文件类型不允许！", (await b.PostMultipart(up, "Button1", "File1", "notes.txt", "notes"u8.ToArray())).Html);
        Assert.Contains("文件类型不允许！", (await b.Click(up, "Button1")).Html); // posted without a file

        // Reads the visit counter from the user control on the home page; each load of
        // default.aspx must raise it by one.
        int Visits(Page p) => int.Parse(Regex.Match(p.Html, @"访问次数：<span id=""xmlCount1_Label1"">(\d+)").Groups[1].Value);
        var before = Visits(await b.Get("default.aspx"));
        Assert.Equal(before + 1, Visits(await b.Get("default.aspx")));

        var test = await b.Get("WebForm1.aspx");
        // The test page has two fields ending in TextBox1, and the button shows their values
        // joined: "ab" + "cd" = "abcd".
        var joined = await b.Click(test, "Button1", F(FieldName(test, "TextBox1", 0), "ab", FieldName(test, "TextBox1", 1), "cd"));
        Assert.Contains("<span id=\"Label1\">abcd</span>", joined.Html);
    }

    [Fact]
    public async Task admin_sign_in_and_its_guard()
    {
        var anonymous = site.NewBrowser();
        // An admin page opened without an admin session redirects to admin/login.aspx. The wrong
        // password is then posted from that redirected page.
        var sent = await anonymous.Get("admin/stock.aspx");
        Assert.Contains("admin/login.aspx", sent.Address.ToString());
        var wrong = await anonymous.Click(sent, "Button1", F("txtName", "admin", "txtPassWord", "nope"));
        Assert.Contains("用户名或密码错误！", wrong.Html);

        var admin = await Admin();
        Assert.Contains("产品编辑", (await admin.Get("admin/stock.aspx")).Html);
    }

    [Fact]
    public async Task admin_sees_order_opens_lines_and_marks_it_processed()
    {
        // An order of products 1 and 4 totals 35 + 4399 = 4434, the figure the line page must
        // show.
        var order = await PlaceOrder(await NewUser(), "货到付款", 1, 4);
        var admin = await Admin();
        var open = await admin.Get("admin/orderNo.aspx?lei=no");
        Assert.Contains("OrderDetail.aspx?OrderId=" + order, open.Html);
        // lei=now lists today's orders, so an order placed moments ago must appear there too.
        var today = await admin.Get("admin/orderNo.aspx?lei=now");
        Assert.Contains("OrderDetail.aspx?OrderId=" + order, today.Html);

        var header = await admin.Get("admin/OrderDetail.aspx?OrderId=" + order);
        Assert.Contains("联系人：王五", header.Html);
        var lines = await admin.Get("admin/orderDetail.2.aspx?OrderId=" + order);
        Assert.Contains("<span id=\"Label2\">4434</span>", lines.Html); // 35 + 4399

        // OrderOk.aspx marks the order processed. After that, a search among processed orders
        // (lei=yes) by its number finds it.
        var ok = await admin.Get("admin/OrderOk.aspx?OrderId=" + order);
        Assert.Contains("订单号为：" + order + " 的订单处理成功！", ok.Html);
        var found = await admin.Click(await admin.Get("admin/orderNo.aspx?lei=yes"), "Button1", F("txtOrderId", order, "DropDownList1", "已处理"));
        Assert.Contains("OrderOk.aspx?OrderId=" + order, found.Html);
    }

    [Fact]
    public async Task admin_edits_stock_lists_empty_stock_and_deletes_a_product()
    {
        var admin = await Admin();
        var edit = await admin.Get("admin/productEdit.aspx?ProductId=3");
        // The stock box is found by its suffix. The saved value must then show on the public
        // product page.
        var saved = await admin.Click(edit, "Button1", F(FieldName(edit, "txtStock"), "42"));
        Assert.Contains("修改成功！", saved.Html);
        Assert.Contains("库存：42", (await admin.Get("productDetail.aspx?ProductId=3")).Html);

        // lei=Stock lists only products whose stock is empty; a product known to be in stock must
        // be missing.
        var empty = await admin.Get("admin/stock.aspx?lei=Stock");
        Assert.Contains("Kodak 相机 胶片", empty.Html);
        Assert.DoesNotContain("三体", empty.Html);

        // DropDownList1 "1" searches by name keyword; "0" searches by product number, which is why
        // "abc" is refused further down.
        var search = await admin.Click(await admin.Get("admin/stock.aspx"), "btnSearch", F("DropDownList1", "1", "txtSearch", "旧款"));
        Assert.Contains("productDel.aspx?ProductId=6", search.Html);
        Assert.Contains("数据删除成功！", (await admin.Get("admin/productDel.aspx?ProductId=6")).Html);
        var gone = await admin.Click(await admin.Get("admin/stock.aspx"), "btnSearch", F("DropDownList1", "1", "txtSearch", "旧款"));
        Assert.DoesNotContain("productDel.aspx?ProductId=6", gone.Html);
    }

    [Fact]
    public async Task admin_deletes_news_and_reviews_and_sees_users()
    {
        var admin = await Admin();
        // Deleting news item 3 removes its title from the home page.
        Assert.Contains("数据删除成功！", (await admin.Get("admin/newsDel.aspx?NewsId=3")).Html);
        Assert.DoesNotContain("旧闻", (await admin.Get("default.aspx")).Html);

        var reviews = await admin.Get("admin/reViewAdmin.aspx");
        // Takes the first review id on the admin list. The check after deleting ends the link with
        // a quote, so id 1 cannot match a longer id such as 12.
        var id = Regex.Match(reviews.Html, @"reViewDel\.aspx\?ReViewId=(\d+)").Groups[1].Value;
        Assert.Contains("评论删除成功！", (await admin.Get("admin/reViewDel.aspx?ReViewId=" + id)).Html);
        Assert.DoesNotContain("reViewDel.aspx?ReViewId=" + id + "\"", (await admin.Get("admin/reViewAdmin.aspx")).Html);

        var users = await admin.Get("admin/userList.aspx");
        // The user list pages five at a time, so the first page shows between 1 and 5 user links.
        Assert.InRange(Count(users, "userDetail.aspx?userId="), 1, 5); // 5 a page
        var detail = await admin.Get("admin/userDetail.aspx?userId=1");
        Assert.Contains("用户名：demo", detail.Html);
        Assert.Contains("demo@example.com", detail.Html);
    }

    // ---- rules and error paths the pages check ----

    [Fact]
    public async Task Wrong_password_is_refused_on_both_sign_in_boxes()
    {
        // The same wrong password is tried on userEntry.aspx and on the home page's box; each has
        // its own message, and the browser stays a guest.
        var b = site.NewBrowser();
        var entry = await SignIn(b, "demo", "wrong");
        Assert.Contains("登陆失败，请重试！", entry.Html);
        var home = await b.Get("default.aspx");
        var failed = await b.Click(home, "imgBtnLoing", F("txtUserName", "demo", "txtPassWord", "wrong"), image: true);
        Assert.Contains("用户名或密码错误，请重试！", failed.Html);
        Assert.Contains("你尚未登陆", (await b.Get("default.aspx")).Html);
    }

    [Fact]
    public async Task Registration_refuses_a_taken_name_and_an_unanswered_question()
    {
        var b = site.NewBrowser();
        var check = await b.Get("userRegirst.aspx");
        // A taken name is refused both from the registration page and from the name check on
        // userEntry.aspx.
        Assert.Contains("用户名已经存在！", (await b.Click(check, "ImageButton2", F("txtName1", "demo"), image: true)).Html);
        var entry = await b.Get("userEntry.aspx");
        Assert.Contains("用户名已经存在！", (await b.Click(entry, "ImageButton2", F("txtName1", "demo"), image: true)).Html);

        // regirst.aspx opened with no userName in the query still renders the form.
        Assert.Contains("btnSubmit", (await b.Get("regirst.aspx")).Html); // opened without a name
        var name = NewName();
        // heardFrom "0" keeps the user on regirst.aspx with a prompt to choose, and a later
        // sign-in with that name fails.
        var refused = await Register(b, name, "pw", heardFrom: "0");
        Assert.Contains("regirst.aspx", refused.Address.ToString());
        Assert.Contains("请选择从何得知本站", refused.Html);
        Assert.Contains("登陆失败", (await SignIn(b, name, "pw")).Html); // nothing was saved
    }

    [Fact]
    public async Task Checkout_and_order_lookup_need_a_signed_in_user_and_an_order()
    {
        var b = site.NewBrowser();
        // A guest is sent to sign in with tag=yes for checkout and tag=Order for order lookup.
        // Signing in from the tag=Order page goes on to queryOrder.aspx.
        Assert.Contains("userEntry.aspx?tag=yes", (await b.Get("checkOut.aspx")).Address.ToString());
        Assert.Contains("userEntry.aspx?tag=Order", (await b.Get("queryOrder.aspx")).Address.ToString());

        var name = NewName();
        await Register(b, name, "pw1");
        var entry = await b.Get("userEntry.aspx?tag=Order");
        var orders = await b.Click(entry, "ImageButton1", F("txtName", name, "txtPassWord", "pw1"), image: true);
        Assert.Contains("queryOrder.aspx", orders.Address.ToString());
        Assert.Contains("没有查询到您的任何订单", orders.Html);

        // A signed-in user with an empty cart cannot submit checkout and gets a message instead of
        // an order.
        var empty = await b.Click(await b.Get("checkOut.aspx"), "btnSure");
        Assert.Contains("你没有购买任何商品，不能提交订单！", empty.Html);
    }

    [Fact]
    public async Task Search_without_a_name_says_so()
    {
        // All search parameters are empty, so the page only says no name was given and lists no
        // products.
        var page = await site.NewBrowser().Get("productSearch.aspx?productClass=&productName=&startPrice=&endPrice=");
        Assert.Contains("你没有输入产品名称关键字！", page.Html);
        Assert.DoesNotContain("pubCart.aspx", page.Html);
    }

    [Fact]
    public async Task Admin_forms_ask_for_missing_input()
    {
        var admin = await Admin();
        // The three admin search boxes each refuse empty or wrong input with their own message;
        // "abc" fails as a product number under option "0".
        var orders = await admin.Click(await admin.Get("admin/orderNo.aspx?lei=no"), "Button1", F("txtOrderId", ""));
        Assert.Contains("请输入订单号！", orders.Html);
        var stock = await admin.Click(await admin.Get("admin/stock.aspx"), "btnSearch", F("txtSearch", ""));
        Assert.Contains("请输入查询关键字！", stock.Html);
        var byId = await admin.Click(await admin.Get("admin/stock.aspx"), "btnSearch", F("DropDownList1", "0", "txtSearch", "abc"));
        Assert.Contains("请输入正确的商品编号！", byId.Html);
    }

    [Fact]
    public async Task Admin_pages_send_a_visitor_to_sign_in_and_change_nothing()
    {
        var b = site.NewBrowser();
        // A visitor sent to the login page by newsDel.aspx has deleted nothing; news item 2's
        // promotion is still on the home page.
        var sent = await b.Get("admin/newsDel.aspx?NewsId=2");
        Assert.Contains("admin/login.aspx", sent.Address.ToString());
        Assert.Contains("相机八折促销", (await b.Get("default.aspx")).Html);

        int Stock(Page p) => int.Parse(Regex.Match(p.Html, @"库存：(\d+)").Groups[1].Value);
        var before = Stock(await b.Get("productDetail.aspx?ProductId=2"));
        // The edit form is fetched by an admin but posted from the visitor's browser b, which has
        // no admin session. The post is sent to login and the stock stays as it was.
        var edit = await (await Admin()).Get("admin/productEdit.aspx?ProductId=2");
        var posted = await b.Click(edit, "Button1", F(FieldName(edit, "txtStock"), "7")); // the save, without a session
        Assert.Contains("admin/login.aspx", posted.Address.ToString());
        Assert.Equal(before, Stock(await b.Get("productDetail.aspx?ProductId=2")));
    }

    [Fact]
    public async Task Paging_stays_within_the_first_and_last_page()
    {
        var b = site.NewBrowser();
        var first = await b.Get("productClass.aspx?ClassName=" + Uri.EscapeDataString("计算机"));
        // prePage on page 1 stays on page 1 with 10 products. toEnd then nextPage stays on the
        // last page, page 2, with 1 product.
        var before = await b.PostBack(first, "prePage");
        Assert.Contains("<span id=\"pageNow\">1</span>", before.Html);
        Assert.Equal(10, Count(before, "pubCart.aspx?ProductId="));
        var last = await b.PostBack(await b.PostBack(before, "toEnd"), "nextPage");
        Assert.Contains("<span id=\"pageNow\">2</span>", last.Html);
        Assert.Equal(1, Count(last, "pubCart.aspx?ProductId="));
    }
}
