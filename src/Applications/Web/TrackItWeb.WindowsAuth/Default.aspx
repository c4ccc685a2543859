<%@ Page Inherits="TrackIt.Application.Web.TrackItWeb.WindowsAuth._Default" Language="C#" %>
<html><body></body></html>
