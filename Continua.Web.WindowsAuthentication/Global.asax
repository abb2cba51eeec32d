<%@ Application Inherits="Continua.Web.WindowsAuthentication.MvcApplication" Language="C#" %>
