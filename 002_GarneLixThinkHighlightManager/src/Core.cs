/*
 * Holds the shared names and addresses the manager uses: SQL Server object names, product text,
 * web addresses built by joining strings, and a user agent. The API addresses are properties, so
 * each read uses the current UrlApi setting.
 */
using System;
using GarneLix.ThinkHighlight.Manager.Properties;

namespace GarneLix.ThinkHighlight.Manager
{
    internal static class Core
    {
        #region Constants

        #region SQL Objects

        public const string SQL_ASSEMBLY_NAME = "ThinkHighlight";
        public const string SQL_LOGIN_NAME = "ThinkHighlight_Login";
        public const string SQL_ASYMMETRIC_KEY_NAME = "ThinkHighlight_Key";
        public const string SQL_LICENSE_EXTENDED_PROPERTY_NAME = "IT_ThinkHighlight";

        #endregion

        #region Product Int/Exts

        public const string PRODUCT_NAME = "ThinkHighlight for SQL Server";

        #endregion

        #region URLs

        public const string URL_BASE = @"https://www.garnelix.com/products/thinkhighlight/";
        public const string URL_REF = @"?ref=app";
        public const string URL_PRODUCT = URL_BASE + URL_REF;
        /// <summary>
        /// The query part stays last, so help reads as base, then "help/", then the ref query.
        /// </summary>
        public const string URL_HELP = URL_BASE + @"help/" + URL_REF;

        /// <summary>
        /// Read from the UrlApi application setting in app.config, so a run can point it at another
        /// address.
        /// </summary>
        public static string URL_API => Settings.Default.UrlApi;

        /// <summary>
        /// Plain concatenation with no separator, so UrlApi needs a trailing slash to join the
        /// paths correctly.
        /// </summary>
        public static string URL_ACTIVATION => URL_API + @"license/activation";
        public static string URL_UPDATES => URL_API + @"version/latest";

        #endregion

        #endregion

        #region Properties - Readonly

        /// <summary>
        /// This is readonly rather than const because it calls a method. It is computed once, when
        /// the class is first used.
        /// </summary>
        public static readonly string USER_AGENT = $"{PRODUCT_NAME} Manager/{Utilities.GetProductVersion()}";
        public static readonly Guid PRODUCT_ID = new Guid("8E57922D-2716-4C7E-9710-EA1A3117B0AB");

        #endregion
    }
}
