<%@ Application Codebehind="Global.asax.cs" Inherits="Continua.Web.MvcApplication" Language="C#" %>
