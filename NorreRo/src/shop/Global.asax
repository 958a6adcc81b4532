<%@ Application Language="C#" Inherits="Shop.MvcApplication" %>
