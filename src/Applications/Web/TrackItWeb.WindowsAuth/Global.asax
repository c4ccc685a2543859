<%@ Application Inherits="TrackIt.Application.Web.TrackItWeb.WindowsAuth.Global" Language="C#" %>
