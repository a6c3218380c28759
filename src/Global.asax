<%@ Application Codebehind="Global.asax.cs" Inherits="CydaVio.Applications.Payment.Web.MvcApplication" Language="C#" %>
