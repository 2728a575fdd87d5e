/*
 * Static helpers: one lazily opened SQL connection per thread, appSettings lookup, trace warnings
 * and posting exception text to a configured endpoint. ConnectionFromContext and CloseConnection
 * share the per-thread field, so a close makes the next call open a new connection.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Web;

namespace LIB.Tools.Utils
{
    public static class DataBase
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field, starting null, so threads
        /// never share a connection.
        /// </summary>
        [ThreadStatic]
        private static SqlConnection connection;

        public static SqlConnection ConnectionFromContext()
        {
            if (connection == null)
            {
                connection = new SqlConnection(ConfigurationManager.ConnectionStrings["DataBase"].ConnectionString);
                connection.Open();
            }
            return connection;
        }

        public static void CloseConnection()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }
    }

    public static class Config
    {
        /// <summary>
        /// A missing key gives null unless required is true, in which case it throws.
        /// </summary>
        public static string GetConfigValue(string key, bool required = false)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (required && value == null)
            {
                throw new ConfigurationErrorsException("Missing appSetting " + key);
            }
            return value;
        }
    }

    public static class General
    {
        public static void TraceWarn(string message)
        {
            Trace.TraceWarning(message);
        }
    }

    public static class ExceptionManagement
    {
        public static void HandleExceptionByAPI(Exception ex, HttpContext ctx)
        {
            // The posted text is the request URL, when there is a context, followed by the
            // exception's ToString. ExceptionsAPI is required, so if it is absent
            // ConfigurationErrorsException is thrown before anything is sent.
            string text = (ctx != null ? ctx.Request.Url + "\n" : "") + ex;
            using (WebClient client = new WebClient())
            {
                client.UploadString(Config.GetConfigValue("ExceptionsAPI", true), text);
            }
        }
    }
}
