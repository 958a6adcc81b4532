// Stand-in for ASP.NET MVC 4's System.Web.Mvc.AllowAnonymousAttribute, which Debian's MVC 3 lacks.
// A marker, as in MVC 4: it only tells an [Authorize] filter to let the action through, and the shop has no [Authorize].
using System;

namespace System.Web.Mvc
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class AllowAnonymousAttribute : Attribute
    {
    }
}
