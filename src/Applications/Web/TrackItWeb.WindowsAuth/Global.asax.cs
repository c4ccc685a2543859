using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.SessionState;

namespace TrackIt.Application.Web.TrackItWeb.WindowsAuth
{
    public class Global : System.Web.HttpApplication
    {
        private const string WindowsAuthenticationCookieName = "TrackItWebWindowsAuth";
        private const string SidCookiePropertyName = "SID";
        private const string UserNameCookiePropertyName = "UserName";
        private const string WindowsAuthIsDisabledCookiePropertyName = "WindowsAuthIsDisabled";

        private const string DefaultTrackItWebRedirectPath = "../TrackItWeb";

        protected void Application_AuthenticateRequest(
            Object sender, 
            EventArgs e)
        {
            // The cookie is only sent from the branches that add it; with a user whose SID is
            // null, nothing is written.
            HttpCookie windowsAuthenticationCookie
                = new HttpCookie(WindowsAuthenticationCookieName);

            IPrincipal httpUser = HttpContext.Current.User;
            if (httpUser != null)
            {
                // The cast assumes Windows authentication; any other identity type makes it throw
                // InvalidCastException.
                WindowsIdentity windowsIdentity
                    = (WindowsIdentity)HttpContext.Current.User.Identity;

                // AuthenticateRequest is called on every page load
                // (including the reload iterations triggerred by authentication failure).
                // The first iteration seems to be with a null User property,
                // so we know that we're on the second iteration 
                // if windowsIdentity.User is properly obtained.
                if (windowsIdentity.User != null)
                {
                    windowsAuthenticationCookie.Values.Add(
                        SidCookiePropertyName,
                        windowsIdentity.User.ToString());

                    windowsAuthenticationCookie.Values.Add(
                        UserNameCookiePropertyName,
                        windowsIdentity.Name);

                    // The cookie is added before the redirect so that it travels with the redirect
                    // response.
                    Response.Cookies.Add(windowsAuthenticationCookie);

                    // Response.Redirect ends the response by default, so nothing after it in this
                    // request runs.
                    Response.Redirect(getTrackItWebRedirectUrl());
                }
            }
            else
            {
                // Flag that we've disabled windows access.
                windowsAuthenticationCookie.Values.Add(
                        WindowsAuthIsDisabledCookiePropertyName,
                        "true");

                Response.Cookies.Add(windowsAuthenticationCookie);
            }
        }

        private string getTrackItWebRedirectUrl()
        {
            string url = DefaultTrackItWebRedirectPath;

            // Windows authentication returns urls to this default page.
            // This application is in a folder with the actual url,
            // so exclude the initial part of the path to this.
            int lastDirectorySeparatorIndex = Request.ApplicationPath.LastIndexOf('/');
            if (lastDirectorySeparatorIndex > -1)
            {
                // Example: "/Apps/TrackItWeb.WindowsAuth" becomes "/Apps", the parent folder.
                url = Request.ApplicationPath.Substring(0, lastDirectorySeparatorIndex);
            }

            // Tack on querystring, if there is one.
            if (Request.QueryString.HasKeys())
            {
                // The builder starts at length 2, so "&" only goes between pairs. Example:
                // "?a=1&b=&c=2" becomes "/?a=1&c=2".
                StringBuilder builder = new StringBuilder("/?");

                foreach(string key in Request.QueryString.AllKeys)
                {
                    // Keys with empty values are dropped; if all are empty, the URL ends in a bare
                    // "/?".
                    if (Request.QueryString[key] != string.Empty)
                    {
                        if (builder.Length > 2)
                            builder.Append("&");

                        builder.AppendFormat(
                            "{0}={1}",
                            HttpUtility.UrlEncode(key),
                            HttpUtility.UrlEncode(Request.QueryString[key]));
                    }
                }

                url += builder.ToString();
            }

            return url;
        }

        protected void Application_EndRequest(Object sender, EventArgs e)
        {
            // IIS behavior is to return an actual 401 only after it has attempted the Windows authentication.
            // We fix this by turning the 401 into 200 and issuing a "manual" redirect.
            if (Response.StatusCode == 401)
            {
                Response.Clear();
                // The URL is placed inside a single-quoted script string, so it is sent as-is in
                // the page body.
                Response.Write(
                    String.Format(
                        "<html><body onload=\"window.location.href='{0}';\"></body></html>",
                        getTrackItWebRedirectUrl()));
            }
        }
    }
}
